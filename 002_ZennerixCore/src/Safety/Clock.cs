namespace Zennerix.Core.Safety;

/// <summary>현재 시각을 주는 곳 — 실행 코드와 시험이 같은 길로 시각을 얻는다.</summary>
public interface IClock
{
    DateTime Now { get; }
}

/// <summary>이 PC 의 지역 시각.</summary>
public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
}

using System.Security.Cryptography;
using System.Text;

namespace Zennerix.Core.AI;

/// <summary>AI 판정에 쓰는 작은 수식들. 모두 순수 함수이고, 근거 문장에 그대로 찍히는 식이다.</summary>
public static class AiMath
{
    /// <summary>
    /// 단계 배포 순번 0–99 — SHA-256(salt|id)의 앞 8바이트(빅 엔디언) mod 100.
    /// 같은 기기·같은 팩은 늘 같은 값이라, 비율을 올려도 이미 포함된 기기는 빠지지 않는다.
    /// </summary>
    public static int Bucket(string id, string salt)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + id));
        ulong v = 0;
        for (int i = 0; i < 8; i++) v = (v << 8) | h[i];
        return (int)(v % 100);
    }

    /// <summary>출발점 c0를 k건 무게로 섞은 신뢰도: (real + c0×k) / (total + k). 관찰이 없으면 c0.</summary>
    public static double Confidence(int real, int total, double c0, int k = 10) =>
        (real + c0 * k) / (total + k);

    /// <summary>회사 전체 해결률: (resolved + prior×k) / (attempted + k).</summary>
    public static double FleetSuccess(int resolved, int attempted, double prior, int k) =>
        (resolved + prior * k) / (attempted + k);

    /// <summary>독립 신호의 결합 위험도 R = 1 − Π(1 − cᵢ). 신호가 없으면 0.</summary>
    public static double Risk(IEnumerable<double> confidences) =>
        1 - confidences.Aggregate(1.0, (p, c) => p * (1 - c));
}

namespace Zennerix.Core.Settings;

/// <summary>설정 항목의 값 모양 — 켬/끔, 정해진 보기 중 하나, 유지보수 시간대 (MaintenanceRules.Normalize 로 검사).</summary>
public enum SettingKind { Bool, Choice, Hours }

namespace Zennerix.Core.Changes;

/// <summary>
/// 변경 종류. 이름은 항목 파일(JSON)과 장애 기록("revert:"+이름)에 그대로 저장되므로 바꾸지 않는다.
/// </summary>
public enum ChangeKind
{
    ProgramAdded, ProgramRemoved, ProgramUpdated,
    UpdateInstalled, UpdateRemoved,
    DriverChanged, DriverAdded,
    ServiceStartChanged, ServiceAdded,
    StartupAdded, StartupEnabled,
    TaskAdded, TaskEnabled,
    SettingChanged, ExclusionAdded,
}

/// <summary>되돌리는 방법 — IRevertActions 의 동작마다 하나, 자동으로 할 수 없으면 None·UserAction.</summary>
public enum RevertWay
{
    None, UserAction, RestoreSetting, DisableStartup, DisableTask, RestoreServiceStart,
    RemoveExclusion, RollbackDriver, UninstallProgram, InstallVersion, UninstallUpdate,
}

/// <summary>되돌리기 등급 — 자동 가능, 조건부, 사용자 조치, 필요 없음 (RevertOption.GradeText).</summary>
public enum RevertGrade { Auto, Conditional, User, NotNeeded }

/// <summary>
/// ASR 규칙 동작 — 값은 Defender 의 동작 코드 그대로 (SetAsr 가 byte 로 바로 보낸다).
/// </summary>
public enum AsrMode { Off = 0, Block = 1, Audit = 2, Warn = 6 }

/// <summary>
/// 제어된 폴더 액세스 — 값은 EnableControlledFolderAccess 의 0~4 그대로 (CfaHelper.ToMode 가 그대로 바꾼다).
/// </summary>
public enum CfaMode { Off = 0, On = 1, Audit = 2, BlockDisk = 3, AuditDisk = 4 }

/// <summary>부팅 도우미 권장 — 끄기 추천, 물어봄(선택), 그대로 둠(잠금).</summary>
public enum BootAdvice { Off, Ask, Keep }

/// <summary>부하 도우미 권장 — 닫기 추천, 물어봄(선택), 그대로 둠(잠금). 순서가 곧 목록 순서.</summary>
public enum LoadAdvice { Close, Ask, Keep }

/// <summary>큰 파일 도우미 권장 — 옮긴다, 물어본다, 건드리지 않는다. 순서가 곧 목록 순서 (ClassifyBigFiles).</summary>
public enum MoveAdvice { Move, Ask, Keep }

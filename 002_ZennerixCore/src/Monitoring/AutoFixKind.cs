namespace Zennerix.Core.Monitoring;

/// <summary>
/// 자동 복구 동작. 이름은 자동 복구 기록(AutoFixAction.Key)과 장애 기록("auto:"+이름)에 그대로 저장되므로 바꾸지 않는다.
/// </summary>
public enum AutoFixKind { StartService, ResetPrintQueue, Cleanup, FlushDns, TimeSync, DefenderSignature, FirewallOn }

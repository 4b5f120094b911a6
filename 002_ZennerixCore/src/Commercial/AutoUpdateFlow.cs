namespace Zennerix.Core.Commercial;

public sealed record FlowResult(bool Installed, string Outcome, List<string> Log);

/// <summary>배포물 검증 → 적용 → 상태 확인 → 확정 또는 복원.</summary>
public static class AutoUpdateFlow
{
    /// <summary>
    /// Begin(모든 파일 쓰기) → 새 버전 상태 확인 통과 시 Commit, 실패·오류 시 복원 —
    /// 낡은 앱을 설치해 "고쳐진 것처럼 보이는" 상태를 막는다.
    /// </summary>
    public static FlowResult Run(string root,
        byte[] manifest, byte[] signature, byte[] trustedSpki,
        string release, Func<bool> health)
    {
        var log = new List<string>();
        var coord = new Zennerix.Core.Updates.UpdateCoordinatorLab(root);

        var state = coord.Inspect();
        log.Add($"시작 상태: {state}");
        // A finished earlier transaction is closed first, and any state other than NoJournal
        // blocks a new install.
        if (state == "TerminalNeedsVerification")
        {
            log.Add($"이전 거래 마감: {coord.Finalize()}");
            state = coord.Inspect();
        }
        if (state != "NoJournal")
            return new FlowResult(false, $"BLOCKED_{state}", log);

        var candidate = Path.Combine(root, "candidate");
        // Verification runs before Begin, so a rejected package writes no files and starts no
        // journal.
        var ok = Zennerix.Core.Updates.ReleasePackageLab.Verify(candidate, manifest, signature, trustedSpki, release);
        if (!ok)
        {
            log.Add("배포물 검증 실패 → 적용 안 함");
            return new FlowResult(false, "PACKAGE_REJECTED", log);
        }
        log.Add($"배포물 검증 통과 {release}");

        try
        {
            coord.Begin();
            log.Add("적용(Begin)");
            var healthyOk = false;
            // A health check that throws counts as unhealthy and goes down the same rollback path.
            try { healthyOk = health(); }
            catch (Exception ex) { log.Add($"상태 확인 오류: {ex.GetType().Name}"); }
            // The catch block matches this exact message to report ROLLED_BACK_HEALTH, so changing
            // the text changes the outcome.
            if (!healthyOk) throw new InvalidOperationException("HEALTH_FAILED");
            coord.Commit();
            log.Add("확정(Commit)");
            log.Add($"마감: {coord.Finalize()}");
            return new FlowResult(true, "INSTALLED", log);
        }
        catch (Exception ex)
        {
            log.Add($"실패: {ex.Message}");
            var state2 = coord.Inspect();
            // Recover runs only when the journal asks for it; a failed Finalize is returned for an
            // administrator to handle.
            if (state2 == "RecoveryRequired")
            {
                log.Add($"복원: {coord.Recover()}");
                state2 = coord.Inspect();
            }
            if (state2 == "TerminalNeedsVerification")
            {
                try { log.Add($"마감: {coord.Finalize()}"); }
                catch (Exception ex2)
                {
                    log.Add($"마감 실패(관리자 확인 필요): {ex2.Message}");
                    return new FlowResult(false, "RECOVERY_NEEDS_ADMIN", log);
                }
            }
            // 이력: 상태 확인 실패(낡은 버전 차단)와 그 밖의 오류를 남겨 구분
            return new FlowResult(false, ex.Message == "HEALTH_FAILED" ? "ROLLED_BACK_HEALTH" : "ROLLED_BACK_ERROR", log);
        }
    }
}

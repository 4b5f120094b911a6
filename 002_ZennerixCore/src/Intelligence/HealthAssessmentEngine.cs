using Zennerix.Core.Diagnostics;

namespace Zennerix.Core.Intelligence;

public static class HealthAssessmentEngine
{
    /// <summary>
    /// Must equal the number of blocks below that can increment measured, which is currently nine.
    /// </summary>
    public const int TotalIndicators = 9;

    public static HealthAssessment Evaluate(SystemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var findings = new List<HealthFinding>();
        // Counts only indicators whose readings were present and in range. Invalid readings are
        // skipped rather than scored.
        var measured = 0;
        void Add(string code, string category, string severity,
            string reason, string action, int deduction)
            => findings.Add(new HealthFinding(code, category, severity,
                reason, action, deduction));

        if (snapshot.CpuPercent is { } cpu && double.IsFinite(cpu) && cpu is >= 0 and <= 100)
        {
            measured++;
            if (cpu >= 95) Add("CPU_HIGH", "성능", "경고", $"CPU 사용률 {cpu:0.#}%", "작업 관리자에서 CPU 사용 상위 프로그램을 확인하세요.", 12);
            else if (cpu >= 85) Add("CPU_ELEVATED", "성능", "주의", $"CPU 사용률 {cpu:0.#}%", "반복 측정하여 지속적인 과부하인지 확인하세요.", 5);
        }
        if (snapshot.TotalMemoryBytes is { } total and > 0 && snapshot.FreeMemoryBytes is { } free && free is >= 0 && free <= total)
        {
            measured++;
            // Example: 16 GB total and 2 GB free gives 87.5%, which raises MEMORY_ELEVATED.
            var used = 100d * (total - free) / total;
            if (used >= 95) Add("MEMORY_HIGH", "성능", "경고", $"메모리 사용률 {used:0.#}%", "메모리 사용 상위 프로그램을 확인하세요.", 12);
            else if (used >= 85) Add("MEMORY_ELEVATED", "성능", "주의", $"메모리 사용률 {used:0.#}%", "메모리 사용량 변화를 관찰하세요.", 5);
        }
        if (snapshot.DiskBusyPercent is { } disk && double.IsFinite(disk) && disk is >= 0 and <= 100)
        {
            measured++;
            if (disk >= 95) Add("DISK_BUSY", "성능", "주의", $"디스크 활성 시간 {disk:0.#}%", "디스크 사용 상위 프로세스를 확인하고 재측정하세요.", 6);
        }
        // Trimming ':' and '\' lets "C:\" match "C".
        var volume = snapshot.Volumes.FirstOrDefault(v =>
            v.Letter.TrimEnd(':', '\\').Equals(snapshot.SystemLetter.TrimEnd(':', '\\'),
                StringComparison.OrdinalIgnoreCase));
        if (volume is not null && volume.SizeBytes > 0 && volume.FreeBytes is >= 0 && volume.FreeBytes <= volume.SizeBytes)
        {
            measured++;
            var freePercent = 100d * volume.FreeBytes / volume.SizeBytes;
            if (freePercent < 5) Add("DISK_SPACE_CRITICAL", "저장공간", "긴급", $"시스템 드라이브 여유 {freePercent:0.#}%", "중요 자료를 백업하고 안전한 파일 정리를 검토하세요. 자동 삭제하지 않습니다.", 20);
            else if (freePercent < 10) Add("DISK_SPACE_LOW", "저장공간", "경고", $"시스템 드라이브 여유 {freePercent:0.#}%", "사용하지 않는 파일을 검토하세요.", 10);
        }
        if (snapshot.PhysicalDisks.Count > 0)
        {
            // All disks together count as one indicator, yet each disk can deduct up to 40 points.
            measured++;
            foreach (var physical in snapshot.PhysicalDisks)
            {
                if (physical.Health is "Warning" or "Unhealthy")
                    Add("DISK_HEALTH", "저장장치", "긴급", "디스크 '" + physical.Name + "' 상태: " + physical.Health, "중요 자료를 우선 백업하고 제조사 진단을 받으세요.", 30);
                if (physical.WearPercent is { } wear and >= 85 and <= 100)
                    Add("DISK_WEAR", "저장장치", "경고", $"디스크 '{physical.Name}' 수명 소모 {physical.WearPercent}%", "백업 상태를 확인하고 교체 시기를 검토하세요.", 10);
            }
        }
        if (snapshot.BsodCount30d is { } bsod and >= 0)
        {
            measured++;
            if (bsod > 0) Add("BSOD", "안정성", bsod >= 3 ? "긴급" : "경고", $"최근 30일 블루스크린 {bsod}회", "이벤트 로그와 덤프를 확인하세요. 원인은 확정할 수 없습니다.", bsod >= 3 ? 20 : 10);
        }
        if (snapshot.UpdateFailures30d is { } updateFailures and >= 0)
        {
            measured++;
            if (updateFailures > 0) Add("UPDATE_FAILURE", "업데이트", "주의", $"최근 30일 업데이트 실패 {updateFailures}건", "실패 코드와 업데이트 기록을 확인하세요.", 5);
        }
        if (snapshot.DefenderRealTime is { } defender)
        {
            measured++;
            // This counts as measured even when protection is off. The finding is raised only when
            // no other antivirus is listed.
            if (!defender && snapshot.OtherAntivirus.Count == 0)
                Add("DEFENDER_OFF", "보안", "경고", "Defender 실시간 보호가 꺼져 있고 다른 백신이 확인되지 않음", "조직 보안 정책과 설치된 백신을 확인하세요.", 15);
        }
        if (snapshot.FirewallOffProfiles is { } firewall)
        {
            measured++;
            if (firewall.Count > 0 && snapshot.OtherFirewalls.Count == 0)
                Add("FIREWALL_OFF", "보안", "경고", $"Windows 방화벽 비활성 프로필 {firewall.Count}개", "조직 정책과 다른 방화벽 사용 여부를 확인하세요.", 15);
        }
        // Deductions add up and are floored at zero. For example, one unhealthy disk (30) plus
        // critical space (20) gives a score of 50 and the grade 위험.
        var score = Math.Max(0, 100 - findings.Sum(x => x.Deduction));
        // Grade bands are below 60, 60 to 84, and 85 or more.
        var grade = score < 60 ? "위험" : score < 85 ? "주의" : "양호";
        return new HealthAssessment(score, grade, measured, TotalIndicators,
            findings.OrderByDescending(x => x.Deduction).ThenBy(x => x.Code, StringComparer.Ordinal).ToArray());
    }
}

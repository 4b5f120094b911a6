using Zennerix.Core.Changes;
using Microsoft.Win32;

namespace DravoRia.Platform;

public static partial class ConfigCollector
{
    /// <summary>
    /// 패키지 앱(스토어 앱)의 시작 작업 — 설정 &gt; 앱 &gt; 시작 프로그램에 보이는 것. 사용자 하이브마다
    /// SystemAppData\&lt;패키지&gt;\&lt;작업&gt; 의 'State' 값이 상태다(0 꺼짐(기본)·1 사용자가 끔·2 켜짐·
    /// 3 정책으로 꺼짐·4 정책으로 켜짐). 위치는 "AppX:&lt;SID&gt;", 명령은 "&lt;패키지&gt;\&lt;작업&gt;".
    /// </summary>
    private static List<StartupEntry> AppxStartup()
    {
        var list = new List<StartupEntry>();
        foreach (var sid in UserSids())
        {
            using var root = Registry.Users.OpenSubKey(sid + @"\" + AppxBase);
            if (root is null) continue;
            foreach (var pkg in root.GetSubKeyNames())
            {
                using var p = root.OpenSubKey(pkg);
                if (p is null) continue;
                foreach (var task in p.GetSubKeyNames())
                {
                    using var t = p.OpenSubKey(task);
                    // Only startup-task keys carry a DWORD State; other package subkeys are skipped.
                    if (t?.GetValue("State") is not int state) continue;
                    // The package family name ends in "_<publisher hash>", so the part before it
                    // names the app.
                    var name = pkg.Split('_')[0];
                    list.Add(new StartupEntry("AppX:" + sid, name, pkg + @"\" + task, state is 2 or 4));
                }
            }
        }
        return list;
    }
}

using System;
using System.Collections.Generic;

namespace Zennerix.Core.Remediation;

/// <summary>แถวหนึ่งในผลรายงาน: สถานะก่อน, ชนิดการแก้, สถานะ, คำอธิบาย และสถานะหลัง</summary>
public sealed record RemedyLine(
    string Key,
    string Before,
    string BeforeValue,
    string Kind,
    string State,
    string Note,
    string After);

/// <summary>สรุปผลการแก้ไข: คะแนนและจำนวนรายการก่อน/หลัง พร้อมรายการทั้งหมด</summary>
public sealed record RemedySummary(
    string Id, DateTime Created, DateTime? VerifiedAt,
    int ScoreBefore, int? ScoreAfter, int DangerBefore, int DangerAfter,
    int WarnBefore, int WarnAfter, int Total, int Resolved, int Auto, int User,
    string Conclusion,
    List<RemedyLine> Lines);

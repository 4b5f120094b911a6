using System.Drawing.Drawing2D;

namespace DravoRia.Gui;

/// <summary>
/// 건강 점수 고리: 점수/100 만큼 색 고리(80 이상 초록 · 60 이상 주황 · 그 아래 빨강)와 가운데 숫자.
/// 점수가 없으면(점검 기록 없음) 빈 고리와 "-".
/// </summary>
public sealed class ScoreRing : Control
{
    int? _score;

    public ScoreRing()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.White;
    }

    public int? Score
    {
        get => _score;
        set { _score = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var size = Math.Min(Width, Height);
        // The ring is a tenth of the control wide and sits inside it with half a ring of room.
        var thick = Math.Max(4, size / 10);
        var r = new RectangleF(thick / 2f + 1, thick / 2f + 1, size - thick - 2, size - thick - 2);
        using (var track = new Pen(MainForm.Line, thick)) g.DrawEllipse(track, r);
        // The same bands as the home page's score tone (RefreshStatusAsync).
        var tone = _score is not int s ? MainForm.Mute
            : MainForm.Tone(s >= 80 ? "green" : s >= 60 ? "amber" : "red");
        if (_score is int v && v > 0)
        {
            using var arc = new Pen(tone, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(arc, r, -90, 360f * Math.Min(v, 100) / 100);
        }
        var text = _score?.ToString() ?? "-";
        using var font = new Font("Malgun Gothic", Math.Max(8f, size / 4.5f), FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, text, font, new Rectangle(0, 0, size, size), tone,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

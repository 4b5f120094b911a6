namespace DravoRia.Gui;

/// <summary>
/// 화면의 카드 한 장: 흰 바탕, 1px 테두리(<see cref="MainForm.Line"/>), 그리고 색을 정하면 왼쪽에 색 띠.
/// 크기·여백·Tag("wide"·"fluid"·"quarter"·"rest", 줄 맞춤용)는 Panel 것을 그대로 쓴다.
/// </summary>
public sealed class Card : Panel
{
    Color _stripe = Color.Empty;

    public Card()
    {
        BackColor = Color.White;
        DoubleBuffered = true;
        // 크기가 바뀌면 테두리와 띠를 다시 그린다.
        ResizeRedraw = true;
    }

    /// <summary>왼쪽 띠 색. Color.Empty 면 띠 없음.</summary>
    public Color Stripe
    {
        get => _stripe;
        set { _stripe = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_stripe.IsEmpty)
        {
            using var b = new SolidBrush(_stripe);
            e.Graphics.FillRectangle(b, 0, 0, 4, Height);
        }
        using var p = new Pen(MainForm.Line);
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}

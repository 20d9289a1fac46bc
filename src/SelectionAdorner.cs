using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PDFNET
{
    /// <summary>
    /// 選択中のオーバーレイ要素を囲む枠
    /// </summary>
    public class SelectionAdorner : Adorner
    {
        private static readonly Pen framePen = new Pen(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash };

        public SelectionAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(null, framePen, new Rect(AdornedElement.RenderSize));
        }
    }
}

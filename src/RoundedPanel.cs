/*
 * A Grid that clips its content to a rounded rectangle matching its current rendered size,
 * rebuilding the clip whenever the size or Radius changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaldaTro.Premium {
    public sealed class RoundedPanel : Grid {
        double radius = 16;
        public double Radius { get { return radius; } set { radius = value; UpdateClip(); } }
        protected override void OnRenderSizeChanged(SizeChangedInfo info) {
            base.OnRenderSizeChanged(info);
            UpdateClip();
        }
        void UpdateClip() {
            var geometry = new RectangleGeometry(new Rect(0, 0,
                Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)), radius, radius);
            // A frozen geometry cannot change and can be shared by the renderer.
            geometry.Freeze();
            Clip = geometry;
        }
    }
}

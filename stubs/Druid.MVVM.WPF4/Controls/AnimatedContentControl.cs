// Stand-in for the Druid.MVVM.WPF4 library's AnimatedContentControl: a content control that
// fades new content in.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Druid.MVVM.WPF4.Controls
{
    public class AnimatedContentControl : ContentControl
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent is UIElement element)
                element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
        }
    }
}

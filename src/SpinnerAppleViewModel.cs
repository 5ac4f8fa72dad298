/*
 * Holds the scale and fill brush that a spinner view binds to. Both are set by the constructor,
 * and the brush can be replaced later through UpdateFillColor.
 */
using System.Windows.Media;
using BrariNia.Models;

namespace BrariNia
{
    public class SpinnerAppleViewModel : Bindable
    {
        private double _scaling;
        public double Scaling
        {
            get
            {
                return _scaling;
            }
            set
            {
                SetProperty(ref _scaling, value, nameof(Scaling));
            }
        }

        private SolidColorBrush _color;
        public SolidColorBrush Color
        {
            get
            {
                return _color;
            }
            set
            {
                SetProperty(ref _color, value, nameof(Color));
            }
        }

        public SpinnerAppleViewModel(double scaling, SolidColorBrush color)
        {
            Scaling = scaling;
            Color = color;
        }

        /// <summary>
        /// The new brush goes through the Color setter, so it passes through SetProperty like any
        /// other assignment.
        /// </summary>
        public void UpdateFillColor(SolidColorBrush color)
        {
            Color = color;
        }
    }
}

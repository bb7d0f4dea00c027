/*
 * A clickable round light that can be hovered and selected. It animates through storyboards found
 * in its resources and raises WasSelected when the user picks it. Mouse enter and leave drive
 * Hover and UnHover only while the light is unselected. A click or Space/Return sets Selected,
 * whose setter plays the turn-on or turn-off animations, clears the hover flag and raises
 * WasSelected when the light becomes selected. FHovered and FSelected together decide which
 * storyboard runs, so the inner ellipse stays shown while the light is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MuteApp
{
    /// <summary>
    /// Interaction logic for SelectableLight.xaml
    /// </summary>
    public partial class SelectableLight : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The default Lime brush is one instance held in the metadata and shared by every light
        /// that sets no FillBrush of its own.
        /// </summary>
        public static readonly DependencyProperty FillBrushProperty = DependencyProperty.Register("FillBrush", typeof(Brush), typeof(SelectableLight), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Lime)));
        public static readonly DependencyProperty SendBrushProperty = DependencyProperty.Register("SendBrush", typeof(Brush), typeof(SelectableLight), new FrameworkPropertyMetadata(null));

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler WasSelected;

        private bool FSelected = false;
        private bool FHovered = false;


        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        private void RaiseWasSelected()
        {
            if (WasSelected != null)
            {
                WasSelected(this, EventArgs.Empty);
            }
        }

        private void Ellipse_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!FSelected)
            {
                Hover();
            }
        }

        private void Ellipse_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!FSelected)
            {
                UnHover();
            }
        }

        private void Ellipse_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Selected setter raises WasSelected on a change; the extra call is only for a
            // light that was already selected, so every click fires the event once.
            var wasSelected = FSelected;
            this.Selected = true;
            if (wasSelected) this.SelectionChanged();
        }

        private void SelectionChanged()
        {
            if (FSelected)
            {
                this.RaiseWasSelected();
            }
        }

        /// <summary>
        /// FHovered stops hover_on from restarting while the pointer stays over the light. The
        /// named storyboards must exist in the control's resources, because TryFindResource returns
        /// null otherwise.
        /// </summary>
        private void Hover()
        {
            if (FHovered)
                return;

            FHovered = true;

            this.InnerEllipse.Visibility = Visibility.Visible;

            // Hover on
            var sb_hover_on = (Storyboard)TryFindResource("hover_on");
            sb_hover_on.Begin(this.InnerEllipse);
        }

        /// <summary>
        /// While the light is selected only the flag is cleared, so the inner ellipse stays shown.
        /// </summary>
        private void UnHover()
        {
            if (!FHovered)
                return;

            FHovered = false;

            if (!FSelected)
            {
                // Hover off
                var sb_hover_off = (Storyboard)TryFindResource("hover_off");
                sb_hover_off.Begin(this.InnerEllipse);
            }
        }

        public SelectableLight()
        {
            InitializeComponent();

            // The control must be focusable and a tab stop so that SelectableLight_KeyUp can
            // receive Space and Return.
            this.Focusable = true;
            this.IsTabStop = true;
        }

        public bool Selected
        {
            get
            {
                return FSelected;
            }
            set
            {
                bool Raise = false;
                if (FSelected != value)
                {
                    Raise = true;
                    if (value)
                    {
                        // Show tic
                        var sb_turn_on = (Storyboard)TryFindResource("turn_on");
                        sb_turn_on.Begin(this.Icon);

                        // When the pointer already hovers, hover_on has run and the inner ellipse
                        // is showing, so it is not started again.
                        if (!FHovered)
                        {
                            var sb_hover_on = (Storyboard)TryFindResource("hover_on");
                            sb_hover_on.Begin(this.InnerEllipse);
                        }

                    }
                    else
                    {
                        var sb_turn_off = (Storyboard)TryFindResource("turn_off");
                        sb_turn_off.Begin(this.Icon);

                        var sb_hover_off = (Storyboard)TryFindResource("hover_off");
                        sb_hover_off.Begin(this.InnerEllipse);
                    }
                }
                FSelected = value;

                // Resets FHovered in either state; when the light is selected, UnHover plays
                // nothing, so the ellipse stays visible.
                UnHover();

                // Deselection also goes through SelectionChanged but raises nothing, since only a
                // selected light fires WasSelected.
                if (Raise == true)
                    SelectionChanged();

                // Raised on every set, even when the value did not change.
                NotifyPropertyChanged("Selected");
            }
        }

        public Brush FillBrush
        {
            get { return (Brush)GetValue(FillBrushProperty); }
            // NotifyPropertyChanged runs only through this wrapper; values set from XAML or by a
            // binding go straight to SetValue and raise no PropertyChanged.
            set { SetValue(FillBrushProperty, value); NotifyPropertyChanged("FillBrush"); }
        }

        public Brush SendBrush
        {
            get { return (Brush)GetValue(SendBrushProperty); }
            set { SetValue(SendBrushProperty, value); NotifyPropertyChanged("SendBrush"); }
        }

        /// <summary>
        /// Keyboard counterpart of Ellipse_MouseUp with the same rule: a light that is already
        /// selected still fires WasSelected once.
        /// </summary>
        private void SelectableLight_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Return)
            {
                var wasSelected = FSelected;
                this.Selected = true;
                if (wasSelected) this.SelectionChanged();
            }

        }
    }
}

/*
 * Code-behind for a toolbar of three Grid tab buttons: General, Settings and Help. It swaps their
 * styles on hover and click, records the clicked button in FActiveTabBtn, maps it to SelectedTab
 * 0, 1 or 2 and raises SelectionChanged for listeners.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace MuteApp
{
    /// <summary>
    /// Interaction logic for MainToolbar.xaml
    /// </summary>
    public partial class MainToolbar : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SelectionChanged;

        public MainToolbar()
        {
            InitializeComponent();

            // btnGeneral starts as the active button, matching SelectedTab's default of 0.
            this.FActiveTabBtn = this.btnGeneral;
        }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private void RaiseSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The active button is skipped so hover never replaces its active style; every sender must
        /// be a Grid or the cast throws.
        /// </summary>
        private void ToolbarButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender != this.FActiveTabBtn)
            {
                ((Grid)(sender)).Style = this.FindResource("HoverToolbarBtn") as Style;
            }
        }

        /// <summary>
        /// Returns a non-active button to the plain style; the active one keeps its active style.
        /// </summary>
        private void ToolbarButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender != this.FActiveTabBtn)
            {
                ((Grid)(sender)).Style = this.FindResource("ToolbarBtn") as Style;
            }
        }

        private void ToolbarButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.SelectTabButton(sender);
        }

        /// <summary>
        /// Public, so it can also be called from outside. The previous button gets the plain style
        /// before the new one is marked, so only one button looks active. A sender other than the
        /// three buttons keeps the old SelectedTab, but SelectionChanged still fires.
        /// </summary>
        public void SelectTabButton(object sender)
        {
            ((Grid)(this.FActiveTabBtn)).Style = this.FindResource("ToolbarBtn") as Style;

            this.FActiveTabBtn = sender;

            ((Grid)(sender)).Style = this.FindResource("ActiveToolbarBtn") as Style;

            if (sender == btnGeneral)
            {
                SelectedTab = 0;
            }
            else if (sender == btnSettings)
            {
                SelectedTab = 1;
            }
            else if (sender == btnHelp)
            {
                SelectedTab = 2;
            }
            RaiseSelectionChanged();
        }

        object FActiveTabBtn;

        // Using a DependencyProperty as the backing store for SelectedTab.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedTabProperty =
            DependencyProperty.Register("SelectedTab", typeof(int), typeof(MainToolbar), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// PropertyChanged is raised only when the value is set through this wrapper; bindings,
        /// styles or direct SetValue calls skip it.
        /// </summary>
        public int SelectedTab
        {
            get { return (int)GetValue(SelectedTabProperty); }
            set
            {
                SetValue(SelectedTabProperty, value);
                NotifyPropertyChanged("SelectedTab");
            }
        }

    }
}

/*
 * Defines the commands that tray menu entries bind to. They share a base class that exposes the
 * application's main window and is always executable. Show brings the window forward, and SetColor
 * sends the color attached to a menu item's icon to the light and clears the active plugin. Exit
 * turns off HideOnClose and closes the window, and Feature makes the command parameter the active
 * plugin.
 */
using MuteApp.forms;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MuteApp
{
    public abstract class TrayMainWindowCommand : ICommand
    {
        protected MainWindow MainForm
        {
            get
            {
                return (MainWindow)Application.Current.MainWindow;
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
        /// <summary>
        /// CanExecute never changes, so this event is never raised; the empty handler keeps it from
        /// being null.
        /// </summary>
        public event EventHandler CanExecuteChanged = delegate { };

        public abstract void Execute(object parameter);
    }

    public class TrayShowCommand : TrayMainWindowCommand
    {
        public override void Execute(object parameter)
        {
            try
            {

                MainForm.Show();
                MainForm.Activate();
            }
            catch { }
        }
    }

    public class TraySetColorCommand : TrayMainWindowCommand
    {
        public override void Execute(object parameter)
        {
            if (parameter is MenuItem)
            {
                var menuItem = (MenuItem)parameter;
                if (menuItem.Icon != null)
                {
                    // The icon must be an Image. Its SendColor attached property holds the brush
                    // to send, and a null brush leaves everything unchanged.
                    var spec = (System.Windows.Media.SolidColorBrush)((Image)menuItem.Icon).GetValue(IconMetaProperties.SendColorProperty);
                    if (spec != null)
                    {
                        LuxLight.SetSolidColor(spec.Color, true, false);
                        MainForm.pageGeneral.ActivePlugin = null;
                    }
                }
            }
        }
    }

    public class TrayExitCommand : TrayMainWindowCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                // Cleared before Close so the flag is already false while the window handles its
                // closing.
                MainForm.HideOnClose = false;
                MainForm.Close();
            }
            catch { }
        }
    }

    public class TrayFeatureCommand : TrayMainWindowCommand
    {
        public override void Execute(object parameter)
        {
            MainForm.pageGeneral.ActivePlugin = parameter;
        }
    }
}

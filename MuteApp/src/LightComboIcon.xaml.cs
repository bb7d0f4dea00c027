/*
 * Keeps a combo box of preset colours and a two-way SolidColorBrush property in step. A new brush
 * selects the item whose Tag parses to the same colour, and picking an item writes back a fresh
 * brush. The colour check in the selection handler ends the round trip, because a selection made
 * by the property callback re-enters that handler.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MuteApp
{
    /// <summary>
    /// A choice of the preset light colours, bound to a brush: the brush's colour is shown
    /// selected, and choosing another colour sets a new brush.
    /// </summary>
    public partial class LightComboIcon : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding on SelectedBrush receives the brush made when the user
        /// picks an item.
        /// </summary>
        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(LightComboIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedBrushChanged));

        public LightComboIcon()
        {
            InitializeComponent();
        }

        public SolidColorBrush SelectedBrush { get => (SolidColorBrush)GetValue(SelectedBrushProperty); set => SetValue(SelectedBrushProperty, value); }

        private static Color ItemColor(ComboBoxItem item)
        {
            // Each item's Tag must hold a colour string that ColorConverter can parse.
            return (Color)ColorConverter.ConvertFromString((string)item.Tag);
        }

        private static void OnSelectedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var combo = ((LightComboIcon)d).comboLights;
            var brush = e.NewValue as SolidColorBrush;
            // Matching is by colour, not by brush identity. A null brush, or a colour that no item
            // has, clears the selection, and the handler below ignores that null item.
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(item => brush != null && ItemColor(item) == brush.Color);
        }

        private void ComboLights_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the write when the brush already has the item's colour, as after the callback
            // above selected it.
            if (comboLights.SelectedItem is ComboBoxItem item && (SelectedBrush == null || SelectedBrush.Color != ItemColor(item)))
            {
                SelectedBrush = new SolidColorBrush(ItemColor(item));
            }
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.Behaviors
{
    /// <summary>
    /// Permite que um clique na área de texto do ComboBox (não apenas a seta) abra o
    /// dropdown, como se a caixa inteira fosse o gatilho.
    /// </summary>
    public static class ComboBoxOpenOnClickBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(ComboBoxOpenOnClickBehavior),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value) =>
            element.SetValue(EnabledProperty, value);

        public static bool GetEnabled(DependencyObject element) =>
            (bool)element.GetValue(EnabledProperty);

        /// <summary>
        /// Handler is removed before re-adding, so toggling Enabled true repeatedly never attaches
        /// it twice.
        /// </summary>
        private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not ComboBox comboBox) return;

            comboBox.PreviewMouseLeftButtonDown -= ComboBox_PreviewMouseLeftButtonDown;
            if (e.NewValue is true)
                comboBox.PreviewMouseLeftButtonDown += ComboBox_PreviewMouseLeftButtonDown;
        }

        private static void ComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An open dropdown, or a disabled box, keeps default mouse handling so a click can
            // close it or be ignored.
            if (sender is not ComboBox comboBox || comboBox.IsDropDownOpen || !comboBox.IsEnabled) return;

            // Cliques em itens do dropdown já aberto ou no botão de seta devem seguir o
            // comportamento padrão, não disparar esta lógica.
            if (HasParent<ComboBoxItem>(e.OriginalSource as DependencyObject)) return;
            if (HasParent<System.Windows.Controls.Primitives.ToggleButton>(e.OriginalSource as DependencyObject)) return;

            // Focus comes first so keyboard navigation works in the opened list.
            comboBox.Focus();
            comboBox.IsDropDownOpen = true;
            // Marked handled so the default click handling does not run after the dropdown is
            // opened here.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element; null or a non-visual source yields
        /// false.
        /// </summary>
        private static bool HasParent<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element is not null)
            {
                if (element is T) return true;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }
    }
}

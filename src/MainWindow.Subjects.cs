/*
 * Re-filters the Cadastro subject list as the user types, skipping changes made while
 * _updatingSubjectFilter is set or without keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Helpers;
using SolvaLio.Models;

namespace SolvaLio;

public partial class MainWindow : Window
{
    private void CadastroSubjectComboBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingSubjectFilter || !CadastroSubjectComboBox.IsKeyboardFocusWithin)
        {
            return;
        }

        FilterSubjectComboBox();
    }
}

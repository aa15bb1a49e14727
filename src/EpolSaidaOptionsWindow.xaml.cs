/*
 * Shows the case state, ePol number and due date, and lets the user pick a movement type and a
 * remessa certificate from the lists the caller supplies. The constructor fills both combo boxes
 * and preselects the defaults. After OK sets DialogResult to true, the caller reads the two
 * Selecionado properties.
 */
using System.Linq;
using System.Windows;

namespace SolvaLio
{
    public partial class EpolSaidaOptionsWindow : Window
    {
        public EpolSaidaOptionsWindow(
            string estadoCaso, 
            string numeroEpol, 
            string vencimento, 
            System.Collections.Generic.IEnumerable<string> tiposMovimentacao, 
            System.Collections.Generic.IEnumerable<string> termosRemessa, 
            string? defaultTipo = null, 
            string? defaultTermo = null)
        {
            InitializeComponent();

            EstadoTextBox.Text = estadoCaso;
            NumeroEpolTextBox.Text = numeroEpol;
            VencimentoTextBox.Text = vencimento;

            foreach (var tipo in tiposMovimentacao)
            {
                TipoMovimentacaoComboBox.Items.Add(tipo);
            }

            foreach (var termo in termosRemessa)
            {
                TermoRemessaComboBox.Items.Add(termo);
            }

            // Uses the default only if it is non-blank and already in the list. Otherwise it
            // selects the first item, or nothing when the list is empty.
            TipoMovimentacaoComboBox.SelectedItem = !string.IsNullOrWhiteSpace(defaultTipo) && TipoMovimentacaoComboBox.Items.Contains(defaultTipo) 
                ? defaultTipo 
                : (TipoMovimentacaoComboBox.Items.Count > 0 ? TipoMovimentacaoComboBox.Items[0] : null);

            TermoRemessaComboBox.SelectedItem = !string.IsNullOrWhiteSpace(defaultTermo) && TermoRemessaComboBox.Items.Contains(defaultTermo) 
                ? defaultTermo 
                : (TermoRemessaComboBox.Items.Count > 0 ? TermoRemessaComboBox.Items[0] : null);
        }

        public string TipoMovimentacaoSelecionado => TipoMovimentacaoComboBox.SelectedItem?.ToString() ?? "";
        public string TermoRemessaSelecionado => TermoRemessaComboBox.SelectedItem?.ToString() ?? "";

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // An empty list leaves no selection, so both properties return empty strings and OK
            // stays blocked.
            if (string.IsNullOrWhiteSpace(TipoMovimentacaoSelecionado) || string.IsNullOrWhiteSpace(TermoRemessaSelecionado))
            {
                MessageBox.Show(this, "Selecione o tipo de movimentação e a certidão de remessa.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}

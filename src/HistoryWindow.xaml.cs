/*
 * A WPF window that lists operation history records, filters them, exports what is shown to CSV
 * and shows a record's PDF in Explorer. The records are read from the store once when the window
 * loads and kept in _records. Each filter change rebuilds the grid from that cached list, so
 * records saved to the store later do not appear until the window is reopened. Export reads the
 * grid's current ItemsSource, so it writes only the rows the filters leave visible.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio
{
    public partial class HistoryWindow : Window
    {
        private readonly HistoryStore _historyStore;
        private List<OperationHistoryRecord> _records = new();

        public HistoryWindow(HistoryStore historyStore)
        {
            InitializeComponent();
            _historyStore = historyStore;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OperationTypeFilterComboBox.SelectedIndex = 0;
            _records = _historyStore.Load().ToList();
            // Blank types are skipped and the rest are de-duplicated and sorted, so each non-blank
            // type appears once in the filter list.
            foreach (var type in _records.Select(record => record.OperationType).Where(type => !string.IsNullOrWhiteSpace(type)).Distinct().Order())
                OperationTypeFilterComboBox.Items.Add(new ComboBoxItem { Content = type });
            ApplyFilter();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Filter events can fire while the window is still being built, before the records are
            // loaded, and this guard ignores them.
            if (!IsLoaded)
            {
                return;
            }

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var type = (OperationTypeFilterComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todos";
            var process = ProcessFilterTextBox.Text.Trim();
            var epol = EpolFilterTextBox.Text.Trim();
            var result = ResultFilterTextBox.Text.Trim();

            // The filters stack as AND conditions. For example, type "x" and process "12" keep
            // only records of type "x" whose process number contains "12", ignoring case.
            var filtered = _records.AsEnumerable();

            if (!string.Equals(type, "Todos", System.StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(record => string.Equals(record.OperationType, type, System.StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(process))
            {
                filtered = filtered.Where(record => record.ProcessNumber.Contains(process, System.StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(epol))
            {
                filtered = filtered.Where(record => record.EpolNumber.Contains(epol, System.StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(result))
            {
                filtered = filtered.Where(record => record.Result.Contains(result, System.StringComparison.OrdinalIgnoreCase));
            }

            // The list is materialised once, so the grid and the count read from the same results.
            var visibleRecords = filtered.ToList();
            HistoryDataGrid.ItemsSource = visibleRecords;
            SubtitleTextBlock.Text = visibleRecords.Count == 0
                ? "Nenhuma operação encontrada."
                : $"{visibleRecords.Count} operação(ões) listada(s).";
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // With no ItemsSource, the list is empty and the export writes only the header row.
            var records = HistoryDataGrid.ItemsSource?.Cast<OperationHistoryRecord>().ToList() ?? new List<OperationHistoryRecord>();
            var dialog = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"solvalio-historico-{System.DateTime.Now:yyyyMMdd-HHmmss}.csv"
            };

            // If the dialog is cancelled, nothing is written.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var lines = new List<string>
            {
                "Data/Hora;Tipo;Processo;Nº ePol;Documento;Resultado;Observação"
            };
            // The fields follow the header's column order and are separated by semicolons.
            lines.AddRange(records.Select(record => string.Join(';',
                Csv(record.TimestampDisplay),
                Csv(record.OperationType),
                Csv(record.ProcessNumber),
                Csv(record.EpolNumber),
                Csv(record.DocumentPath),
                Csv(record.Result),
                Csv(record.Observation))));

            File.WriteAllLines(dialog.FileName, lines);
        }

        private void OpenPdf_Click(object sender, RoutedEventArgs e)
        {
            // The record must be selected and its PDF path must still exist on disk, or the user
            // sees a message instead.
            if (HistoryDataGrid.SelectedItem is not OperationHistoryRecord record ||
                string.IsNullOrWhiteSpace(record.DocumentPath) ||
                !File.Exists(record.DocumentPath))
            {
                MessageBox.Show("Selecione um registro com PDF existente.", "Abrir PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Explorer's /select opens the containing folder with the file highlighted. The quotes
            // keep paths that contain spaces as one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{record.DocumentPath}\"",
                UseShellExecute = true
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so semicolons stay inside the field.
        /// For example, ab"c becomes "ab""c".
        /// </summary>
        private static string Csv(string value)
        {
            return '"' + value.Replace("\"", "\"\"") + '"';
        }
    }
}

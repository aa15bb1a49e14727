/*
 * Collects the ePol e-mail and, optionally, a password kept through the injected credential store.
 * The constructor reads any stored credential to prefill the e-mail and to enable removal. Save
 * writes only when a password was typed, and DialogResult tells the caller whether the entry was
 * saved or cancelled.
 */
using System;
using System.Windows;
using SolvaLio.Services;

namespace SolvaLio
{
    public partial class EpolCredentialWindow : Window
    {
        private readonly IEpolCredentialStore _credentialStore;

        public EpolCredentialWindow(string? email, IEpolCredentialStore credentialStore)
        {
            InitializeComponent(); _credentialStore = credentialStore;
            // E-mail precedence: the passed value first, then the stored one only if it contains
            // '@', else blank.
            var existing = credentialStore.Read(); EmailTextBox.Text = !string.IsNullOrWhiteSpace(email) ? email : existing?.Email.Contains('@') == true ? existing.Email : ""; var hasCred = existing is not null; CredentialStatusTextBlock.Text = hasCred ? "Já existe uma senha protegida. Deixe o campo vazio para mantê-la." : "Informe a senha uma vez para manter o preenchimento automático."; RemoveButton.IsEnabled = hasCred;
        }
        public string Email => EmailTextBox.Text.Trim();
        /// <summary>
        /// An empty password keeps the stored one, but it is refused when the store holds none. The
        /// password box is cleared before the dialog closes.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e) { if (string.IsNullOrWhiteSpace(Email)) { MessageBox.Show("Informe o e-mail usado no ePol.", "Acesso ao ePol", MessageBoxButton.OK, MessageBoxImage.Warning); return; } if (PasswordInput.Password.Length > 0) _credentialStore.Write(PasswordInput.Password, Email); else if (!_credentialStore.HasCredential()) { MessageBox.Show("Informe a senha do ePol.", "Acesso ao ePol", MessageBoxButton.OK, MessageBoxImage.Warning); return; } PasswordInput.Clear(); DialogResult = true; }
        private void Remove_Click(object sender, RoutedEventArgs e) { _credentialStore.Delete(); PasswordInput.Clear(); CredentialStatusTextBlock.Text = "Credencial removida. Informe uma nova senha para reativar o login automático."; RemoveButton.IsEnabled = false; }
        private void Cancel_Click(object sender, RoutedEventArgs e) { PasswordInput.Clear(); DialogResult = false; }
    }
}

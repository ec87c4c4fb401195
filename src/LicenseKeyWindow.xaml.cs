/*
 * Lets the user enter, activate and deactivate a license key through a LicenseKeyManager, and
 * shows the status of the current license. On construction it asks the manager whether a license
 * is already valid: if so, it shows the license details, otherwise it fills in any stored key. The
 * _isActivated flag is shared by all the handlers. While it is set, edits to the key box are not
 * format-checked, and it also decides the dialog result when the window is cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrinoNix.Services;

namespace BrinoNix
{
    public partial class LicenseKeyWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and used for every validate, activate, deactivate and
        /// lookup call.
        /// </summary>
        private readonly LicenseKeyManager _licenseManager;
        /// <summary>
        /// True once a license is validated or activated, and false again after a successful
        /// deactivation.
        /// </summary>
        private bool _isActivated = false;

        public LicenseKeyWindow()
        {
            InitializeComponent();
            _licenseManager = new LicenseKeyManager();
            // CheckExistingLicense is async void, so the constructor returns at its first await
            // and the rest of the check updates the window later.
            CheckExistingLicense();
        }

        private async void CheckExistingLicense()
        {
            // Check if already activated
            var validationResult = await _licenseManager.ValidateLicenseAsync();
            if (validationResult.IsValid)
            {
                // The flag is set before ShowLicenseInfo writes the masked key into the text box.
                // That keeps the TextChanged handler from re-running the format check and
                // overwriting the status message.
                _isActivated = true;
                ShowLicenseInfo();
            }
            else
            {
                // Load stored key if exists
                LoadStoredKey();
            }
        }

        private void LoadStoredKey()
        {
            string storedKey = _licenseManager.GetStoredLicenseKey();
            if (!string.IsNullOrEmpty(storedKey))
            {
                LicenseKeyTextBox.Text = storedKey;
                ValidateKeyFormat(storedKey);
            }
        }

        private void ShowLicenseInfo()
        {
            var licenseInfo = _licenseManager.GetLicenseInfo();

            // For example, "ABCD1234EFGH5678" shows as "ABCD-****-****-5678". The box is made
            // read-only so the masked text can't be edited or sent for activation.
            LicenseKeyTextBox.Text = MaskLicenseKey(licenseInfo.LicenseKey);
            LicenseKeyTextBox.IsReadOnly = true;
            LicenseKeyTextBox.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));

            // Any type other than ThreeYears is shown as "1 Year".
            string licenseType = licenseInfo.Type == LicenseKeyManager.LicenseType.ThreeYears
                ? "3 Years"
                : "1 Year";
            LicenseTypeText.Text = $"Plan: {licenseType}";

            if (licenseInfo.ActivationDate.HasValue)
            {
                ActivationDateText.Text = $"Activated: {licenseInfo.ActivationDate.Value:yyyy-MM-dd}";
            }

            if (licenseInfo.ExpiryDate.HasValue)
            {
                ExpiryDateText.Text = $"Expires: {licenseInfo.ExpiryDate.Value:yyyy-MM-dd}";

                if (licenseInfo.DaysRemaining > 0)
                {
                    DaysRemainingText.Text = $"Days Remaining: {licenseInfo.DaysRemaining}";
                    // A license with 1 to 29 days left shows in orange, and one with 30 or more in
                    // green. A count of zero or below falls to the "Expired" branch.
                    DaysRemainingText.Foreground = licenseInfo.DaysRemaining < 30
                        ? System.Windows.Media.Brushes.Orange
                        : System.Windows.Media.Brushes.Green;
                }
                else
                {
                    DaysRemainingText.Text = "Expired";
                    DaysRemainingText.Foreground = System.Windows.Media.Brushes.Red;
                }
            }
            else if (licenseInfo.IsLifetime)
            {
                ExpiryDateText.Text = "Expires: Never (Lifetime License)";
                DaysRemainingText.Text = "Lifetime License";
                DaysRemainingText.Foreground = System.Windows.Media.Brushes.Green;
            }

            LicenseInfoPanel.Visibility = Visibility.Visible;
            ActivateButton.Content = "Change License";
            DeactivateButton.Visibility = Visibility.Visible;

            StatusTextBlock.Text = "License is activated and valid.";
            StatusTextBlock.Foreground = Brushes.Green;
        }

        /// <summary>
        /// Keys that are null, empty or shorter than 8 characters come back unchanged. Longer keys
        /// keep only their first and last four characters.
        /// </summary>
        private string MaskLicenseKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 8)
                return key;

            return key.Substring(0, 4) + "-****-****-" + key.Substring(Math.Max(0, key.Length - 4));
        }

        private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isActivated)
            {
                // Skipped while activated, so the masked key and the programmatic text changes
                // don't reset the status line.
                ValidateKeyFormat(LicenseKeyTextBox.Text);
            }
        }

        /// <summary>
        /// Dashes and spaces are removed and the key is upper-cased before its length is checked.
        /// It is accepted at 16 to 32 characters inclusive: "abcd-efgh-ijkl-mnop" cleans to 16
        /// characters and enables Activate.
        /// </summary>
        private void ValidateKeyFormat(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                StatusTextBlock.Text = "Enter your license key to activate the application.";
                StatusTextBlock.Foreground = Brushes.Gray;
                ErrorTextBlock.Visibility = Visibility.Collapsed;
                ActivateButton.IsEnabled = false;
                return;
            }

            var cleanedKey = key.Replace("-", "").Replace(" ", "").ToUpper();

            if (cleanedKey.Length < 16)
            {
                StatusTextBlock.Text = "License key is too short.";
                StatusTextBlock.Foreground = Brushes.Orange;
                ErrorTextBlock.Visibility = Visibility.Collapsed;
                ActivateButton.IsEnabled = false;
                return;
            }

            if (cleanedKey.Length > 32)
            {
                StatusTextBlock.Text = "License key is too long.";
                StatusTextBlock.Foreground = Brushes.Orange;
                ErrorTextBlock.Visibility = Visibility.Collapsed;
                ActivateButton.IsEnabled = false;
                return;
            }

            StatusTextBlock.Text = "License key format looks valid. Click Activate to proceed.";
            StatusTextBlock.Foreground = Brushes.Green;
            ErrorTextBlock.Visibility = Visibility.Collapsed;
            ActivateButton.IsEnabled = true;
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleaned the same way as in ValidateKeyFormat, so the manager receives the bare
            // upper-case key.
            var key = LicenseKeyTextBox.Text.Trim().Replace("-", "").Replace(" ", "").ToUpper();

            if (string.IsNullOrWhiteSpace(key))
            {
                ShowError("Please enter a license key.");
                return;
            }

            // The button is disabled while the request runs, to prevent repeated clicks. Each
            // failure path below enables it again.
            ActivateButton.IsEnabled = false;
            StatusTextBlock.Text = "Activating license... Please wait.";
            StatusTextBlock.Foreground = Brushes.Blue;
            ErrorTextBlock.Visibility = Visibility.Collapsed;

            try
            {
                string userEmail = "";

                var result = await _licenseManager.ActivateLicenseAsync(key, userEmail);

                if (result.IsValid)
                {
                    StatusTextBlock.Text = "License activated successfully!";
                    StatusTextBlock.Foreground = Brushes.Green;
                    ErrorTextBlock.Visibility = Visibility.Collapsed;

                    _isActivated = true;
                    ShowLicenseInfo();
                }
                else
                {
                    ShowError(result.Message);
                    ActivateButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowError($"Activation failed: {ex.Message}");
                ActivateButton.IsEnabled = true;
            }
        }

        private void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to deactivate the current license?",
                "Deactivate License", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                if (_licenseManager.DeactivateLicense())
                {
                    // The flag is cleared before the text box is emptied. The resulting
                    // TextChanged therefore runs the format check, which disables Activate, and
                    // the status it sets is then replaced by the deactivation message.
                    _isActivated = false;
                    LicenseKeyTextBox.Text = "";
                    LicenseKeyTextBox.IsReadOnly = false;
                    LicenseKeyTextBox.Background = Brushes.White;
                    LicenseInfoPanel.Visibility = Visibility.Collapsed;
                    ActivateButton.Content = "Activate";
                    DeactivateButton.Visibility = Visibility.Collapsed;

                    StatusTextBlock.Text = "License deactivated. Enter a new license key to activate.";
                    StatusTextBlock.Foreground = Brushes.Gray;
                    ErrorTextBlock.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ShowError("Failed to deactivate license.");
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result mirrors the activation flag, so cancelling reports true only while
            // a license is active.
            DialogResult = _isActivated;
            Close();
        }

        /// <summary>
        /// Clears the status line so that only the error message is visible.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            ErrorTextBlock.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "";
        }

        /// <summary>
        /// Lets the code that opened the window read the activation state after it closes.
        /// </summary>
        public bool IsLicenseActivated => _isActivated;
    }
}

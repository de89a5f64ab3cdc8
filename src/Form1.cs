using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Text.Json;
using NotificationApp.Models;
using NotificationApp.Services;
using System.IO;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Text;


namespace NotificationApp
{
    /// <summary>
    /// One table's orders together with how many of them are still unread.
    /// </summary>
    public class TableData
    {
        public int TableId { get; set; }
        public int TableNumber { get; set; }
        public string TableName { get; set; }
        public List<Order> Orders { get; set; }
        public int UnreadCount { get; set; }
    }

    /// <summary>
    /// Minimal login dialog: validate establishment key against the central API.
    /// </summary>
    public class LoginForm : Form
    {
        private OrderService orderService;
        private int establishmentId;
        private readonly string savedKeysFile;

        public string EstablishmentKey => establishmentKey;
        public int EstablishmentId => establishmentId;
        public string EstablishmentName => establishmentName;

        private string establishmentKey = string.Empty;
        private string establishmentName = string.Empty;

        public LoginForm()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // This must be set before InitializeComponent runs, because building the key box calls
            // LoadSavedKeys, which reads this path.
            this.savedKeysFile = Path.Combine(baseDirectory, "SavedKeys.txt");

            InitializeComponent();
            orderService = new OrderService();

            this.Text = "QR Menu - Establishment Login";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(450, 380);
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;
            this.Icon = LoadAppIcon();
        }

        /// <summary>
        /// Falls back to the stock application icon if the embedded PNG is missing or cannot be
        /// turned into an icon.
        /// </summary>
        private Icon LoadAppIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("NotificationApp.Resources.app-icon.png");
                if (stream != null)
                {
                    using var bmp = new Bitmap(stream);
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        private void InitializeComponent()
        {
            // Title Label
            var titleLabel = new Label
            {
                Text = "Enter Establishment Key",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 20),
                Size = new Size(400, 40),
                AutoSize = false
            };

            // Subtitle Label
            var subtitleLabel = new Label
            {
                Text = "Enter the unique key for your establishment to access its notification system.",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(20, 65),
                Size = new Size(410, 40),
                AutoSize = false
            };

            // Establishment Key Label
            var keyLabel = new Label
            {
                Text = "Establishment Key:",
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.White,
                Location = new Point(20, 110),
                Size = new Size(150, 25),
                AutoSize = false
            };

            // Establishment Key ComboBox with saved keys
            var keyComboBox = new ComboBox
            {
                Name = "establishmentKeyComboBox",
                Font = new Font("Segoe UI", 12),
                Location = new Point(20, 140),
                Size = new Size(410, 35),
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDown
            };

            // Load saved keys into the combobox
            var savedKeys = LoadSavedKeys();
            foreach (var key in savedKeys)
            {
                keyComboBox.Items.Add(key);
            }
            if (savedKeys.Count > 0)
            {
                keyComboBox.Text = savedKeys[0]; // Show most recent key
            }

            // Remember Checkbox
            var chkRememberKey = new CheckBox
            {
                Name = "chkRememberKey",
                Text = "Remember this key",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(20, 185),
                Size = new Size(200, 25),
                Checked = true
            };

            // Status Label (shows validation status)
            var statusLabel = new Label
            {
                Name = "lblStatus",
                Font = new Font("Segoe UI", 10),
                Location = new Point(20, 220),
                Size = new Size(410, 30),
                AutoSize = false,
                Text = ""
            };

            // Login Button
            var loginButton = new Button
            {
                Name = "btnLogin",
                Text = "Login",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(20, 265),
                Size = new Size(200, 40),
                BackColor = Color.FromArgb(139, 0, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            loginButton.Click += BtnLogin_Click;

            // Cancel Button
            var cancelButton = new Button
            {
                Name = "btnCancel",
                Text = "Cancel",
                Font = new Font("Segoe UI", 11),
                Location = new Point(230, 265),
                Size = new Size(200, 40),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            cancelButton.Click += BtnCancel_Click;

            // Add controls to form
            this.Controls.Add(titleLabel);
            this.Controls.Add(subtitleLabel);
            this.Controls.Add(keyLabel);
            this.Controls.Add(keyComboBox);
            this.Controls.Add(chkRememberKey);
            this.Controls.Add(statusLabel);
            this.Controls.Add(loginButton);
            this.Controls.Add(cancelButton);
        }

        // ── Saved-keys file management ──────────────────────────────────

        private List<string> LoadSavedKeys()
        {
            // A missing or unreadable file yields an empty list. Trim also strips the '\r' from
            // CRLF files. Distinct keeps the first occurrence, so the file order (most recent
            // first) is preserved.
            try
            {
                if (!File.Exists(savedKeysFile))
                    return new List<string>();

                return File.ReadAllText(savedKeysFile, Encoding.UTF8)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.Trim())
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading keys: {ex.Message}");
            }
            return new List<string>();
        }

        private void SaveKey(string key)
        {
            try
            {
                // Move to front, then cap. For example, saved [B, A, C] and saving A gives [A, B,
                // C]. An eleventh distinct key drops the oldest.
                var existing = LoadSavedKeys();
                existing.Remove(key);
                existing.Insert(0, key);
                if (existing.Count > 10)
                    existing = existing.Take(10).ToList();

                // Newline-separated, matching the split in LoadSavedKeys.
                File.WriteAllText(savedKeysFile, string.Join("\n", existing), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving key: {ex.Message}");
            }
        }

        // ── Login flow ──────────────────────────────────────────────────

        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            // These lookups depend on the Name values set in InitializeComponent. Renaming a
            // control makes its lookup return null.
            var keyComboBox = this.Controls["establishmentKeyComboBox"] as ComboBox;
            var statusLabel = this.Controls["lblStatus"] as Label;
            var rememberCheckBox = this.Controls["chkRememberKey"] as CheckBox;

            // Keys are upper-cased before validation and saving, so "abc" and "ABC" are stored as
            // one entry.
            string key = keyComboBox.Text.Trim().ToUpper();

            // Validation
            if (string.IsNullOrEmpty(key))
            {
                statusLabel.Text = "Please enter establishment key";
                statusLabel.ForeColor = Color.Red;
                return;
            }

            try
            {
                statusLabel.Text = "Validating...";
                statusLabel.ForeColor = Color.FromArgb(100, 200, 255);
                this.Cursor = Cursors.WaitCursor;

                var validation = await orderService.ValidateEstablishmentKey(key);

                // A null result is treated the same as a rejected key.
                if (validation != null && validation.Success)
                {
                    establishmentKey = key;
                    establishmentId = validation.EstablishmentId;
                    establishmentName = validation.EstablishmentName;

                    if (rememberCheckBox.Checked)
                    {
                        SaveKey(key);
                    }

                    // Program opens the main window only when this dialog returns OK.
                    DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    statusLabel.Text = "Invalid establishment key";
                    statusLabel.ForeColor = Color.Red;
                    keyComboBox.Text = "";
                    keyComboBox.Focus();
                }
            }
            catch (Exception ex)
            {
                // Unlike a rejected key, an exception leaves the typed key in the box so it can be
                // retried.
                statusLabel.Text = "Error: " + ex.Message;
                statusLabel.ForeColor = Color.Red;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}

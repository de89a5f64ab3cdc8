/*
 * Signs a user in with an establishment key and then shows that establishment's live orders in one
 * window. LoginForm checks the typed key through OrderService, keeps up to ten recently used keys
 * in a text file beside the executable, and exposes the validated key, id and name once it closes
 * with OK. Form1 polls every five seconds for dine-in orders, pickup orders and waiter calls, and
 * groups the dine-in orders into TableData rows. It keeps read, known and selected state across
 * polls so that refilling the lists doesn't lose the user's place. Status changes and
 * acknowledgements go back through OrderService and trigger an immediate poll, while
 * KitchenPrinterService runs alongside and reports through events that are passed to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Threading.Tasks;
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
    /// One row of the tables list, built anew on each poll from the dine-in orders that share a
    /// table number; UnreadCount counts the orders in the row whose ids are not yet in the form's
    /// read set.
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
        /// <summary>
        /// Used here only to validate the key; the main window creates its own OrderService.
        /// </summary>
        private OrderService orderService;
        private int establishmentId;
        /// <summary>
        /// Path of the remembered-keys file, holding one key per line with the most recently used
        /// first.
        /// </summary>
        private readonly string savedKeysFile;

        /// <summary>
        /// These three hold values only after a successful validation; until then they are empty
        /// strings and zero.
        /// </summary>
        public string EstablishmentKey => establishmentKey;
        public int EstablishmentId => establishmentId;
        public string EstablishmentName => establishmentName;

        private string establishmentKey = string.Empty;
        private string establishmentName = string.Empty;

        public LoginForm()
        {
            // The file path is set before InitializeComponent because that method reads the saved
            // keys to fill the combo box.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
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
        /// Builds the window icon from an embedded PNG resource; a missing resource or any failure
        /// during the conversion falls back to the stock application icon.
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

        /// <summary>
        /// Creates the dialog's controls at fixed positions. The combo box, checkbox and status
        /// label are given names because the login handler looks them up by name in Controls rather
        /// than through fields, so those names must stay in step with it. The newest saved key is
        /// shown in the box at start.
        /// </summary>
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
            // Splits the file on newlines and trims each key, which also drops a trailing carriage
            // return. Blank entries are skipped and only the first copy of a repeated key is kept,
            // so the newest-first order of the file is preserved. A missing file or any read error
            // yields an empty list.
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

        /// <summary>
        /// Moves the key to the front, adding it if new, keeps at most ten keys and rewrites the
        /// whole file. Example: with ten keys saved and a new one used, the new key goes first and
        /// the oldest one is dropped; reusing a saved key only moves it to the front. Failures are
        /// written to debug output only.
        /// </summary>
        private void SaveKey(string key)
        {
            try
            {
                var existing = LoadSavedKeys();
                existing.Remove(key);
                existing.Insert(0, key);
                if (existing.Count > 10)
                    existing = existing.Take(10).ToList();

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
            // The lookups depend on the names given in InitializeComponent; renaming a control
            // there makes these casts return null.
            var keyComboBox = this.Controls["establishmentKeyComboBox"] as ComboBox;
            var statusLabel = this.Controls["lblStatus"] as Label;
            var rememberCheckBox = this.Controls["chkRememberKey"] as CheckBox;

            // The key is trimmed and upper-cased before it is validated and saved, so " ab12" and
            // "AB12" count as the same key.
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

                // A null result and a result without Success both count as an invalid key and
                // clear the box. An exception instead shows its message and keeps the typed text
                // for another try.
                var validation = await orderService.ValidateEstablishmentKey(key);

                if (validation != null && validation.Success)
                {
                    establishmentKey = key;
                    establishmentId = validation.EstablishmentId;
                    establishmentName = validation.EstablishmentName;

                    if (rememberCheckBox.Checked)
                    {
                        SaveKey(key);
                    }

                    // Program opens the main window only when the dialog closes with OK.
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
                statusLabel.Text = "Error: " + ex.Message;
                statusLabel.ForeColor = Color.Red;
            }
            finally
            {
                // The wait cursor is reset on every path, including a failed validation and an
                // exception.
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Closing with Cancel makes Program end without opening the main window.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }

    /// <summary>
    /// Main window: polls the backend for dine-in orders by table, pickup orders and waiter calls,
    /// changes their status, and runs the kitchen printer service.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The status values the user can send for an order, listed in the status box in this
        /// order; the first is preselected.
        /// </summary>
        private static readonly string[] Statuses = { "pending", "preparing", "ready", "completed", "cancelled" };

        private readonly OrderService orderService;
        private readonly KitchenPrinterService printerService;
        /// <summary>
        /// A Windows Forms timer, so its ticks, and the refreshes they start, run on the UI thread.
        /// </summary>
        private readonly Timer pollTimer;

        /// <summary>
        /// Replaced on every successful dine-in fetch; when that fetch fails, the previous tables
        /// stay.
        /// </summary>
        private List<TableData> tables = new List<TableData>();
        private List<Order> pickupOrders = new List<Order>();
        private List<WaiterCall> waiterCalls = new List<WaiterCall>();
        /// <summary>
        /// Ids of dine-in orders marked as read when their table was opened. Entries are only ever
        /// added, so the read state outlasts the polls.
        /// </summary>
        private readonly HashSet<int> readOrderIds = new HashSet<int>();
        /// <summary>
        /// Ids seen on any earlier poll; a poll that adds a new id to either of these sets plays
        /// the alert sound. Both start empty, so the first poll alerts whenever any order or call
        /// exists.
        /// </summary>
        private readonly HashSet<int> knownOrderIds = new HashSet<int>();
        private readonly HashSet<int> knownCallIds = new HashSet<int>();
        /// <summary>
        /// The order in the details pane, from either a table's order list or the pickup list; each
        /// poll replaces it with the matching fresh object or with null.
        /// </summary>
        private Order? selectedOrder;
        private bool isRefreshing;
        /// <summary>
        /// True while FillList rebuilds a list, so the selection handlers ignore the events raised
        /// by clearing and reselecting rows.
        /// </summary>
        private bool updatingLists;

        private Label lblConnection, lblPrinterStatus, lblPrintedCount, lblMessage;
        private ListView lstTables, lstOrders, lstPickupOrders, lstWaiterCalls;
        private TextBox txtDetails;
        private PictureBox picItem;
        private ComboBox cmbStatus;

        /// <summary>
        /// Polling and printing only begin in Load, after the window handle exists; events raised
        /// before then are dropped by OnUi.
        /// </summary>
        public Form1(string establishmentKey, int establishmentId, string establishmentName)
        {
            InitializeComponent();

            this.Text = "QR Menu - " + establishmentName;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(1200, 760);
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;

            orderService = new OrderService();
            orderService.SetEstablishmentKey(establishmentKey);
            // The handler goes through OnUi so it can be raised on any thread; the direct call
            // below sets the starting text.
            orderService.ConnectionStatusChanged += (s, connected) => OnUi(() => ShowConnection(connected));
            ShowConnection(orderService.IsConnected);

            // Both printer events arrive on a pool thread.
            printerService = new KitchenPrinterService(establishmentKey);
            printerService.StatusChanged += (s, message) => OnUi(() => lblPrinterStatus.Text = message);
            printerService.JobsPrinted += (s, count) => OnUi(() => lblPrintedCount.Text = "Printed: " + count);

            // A new poll every five seconds; a tick that arrives while a poll still runs is
            // skipped by the guard in RefreshDataAsync.
            pollTimer = new Timer { Interval = 5000 };
            pollTimer.Tick += async (s, e) => await RefreshDataAsync();

            this.Load += Form1_Load;
            this.FormClosing += Form1_FormClosing;
        }

        /// <summary>
        /// Lays out the window at fixed pixel positions through the helpers below. The columns
        /// given for each list must match, in count and order, the string arrays that
        /// RefreshDataAsync and ShowTableOrders pass to FillList.
        /// </summary>
        private void InitializeComponent()
        {
            lblConnection = AddLabel("lblConnection", "", 10, 10, 200);
            lblPrinterStatus = AddLabel("lblPrinterStatus", "Kitchen printer: not started", 220, 10, 620);
            lblPrintedCount = AddLabel("lblPrintedCount", "Printed: 0", 850, 10, 150);
            AddButton("btnTestPrint", "Test print", 1030, 5, 150, Color.FromArgb(80, 80, 80), BtnTestPrint_Click);

            AddLabel("lblTables", "Tables", 10, 45, 280);
            lstTables = AddList("lstTables", 10, 70, 280, 300, ("Table", 150), ("Orders", 60), ("Unread", 60));
            lstTables.SelectedIndexChanged += LstTables_SelectedIndexChanged;
            // A click on the table already selected reads the orders that came in since.
            lstTables.Click += LstTables_SelectedIndexChanged;

            AddLabel("lblOrders", "Orders", 300, 45, 280);
            lstOrders = AddList("lstOrders", 300, 70, 280, 300, ("Order", 90), ("Time", 80), ("Status", 100));
            lstOrders.SelectedIndexChanged += (s, e) => ShowSelectedOrder(lstOrders);

            AddLabel("lblPickupOrders", "Pickup orders", 10, 380, 570);
            lstPickupOrders = AddList("lstPickupOrders", 10, 405, 570, 150,
                ("Order", 90), ("Customer", 150), ("Phone", 130), ("Status", 100), ("Time", 80));
            lstPickupOrders.SelectedIndexChanged += (s, e) => ShowSelectedOrder(lstPickupOrders);

            AddLabel("lblWaiterCalls", "Waiter calls", 10, 565, 420);
            lstWaiterCalls = AddList("lstWaiterCalls", 10, 590, 420, 120, ("Table", 150), ("Called", 80), ("Notes", 180));
            AddButton("btnAcknowledge", "Acknowledge", 440, 590, 140, Color.FromArgb(139, 0, 0), BtnAcknowledge_Click);

            AddLabel("lblDetails", "Order details", 590, 45, 380);
            txtDetails = new TextBox
            {
                Name = "txtDetails",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 10),
                Location = new Point(590, 70),
                Size = new Size(380, 440),
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White
            };
            picItem = new PictureBox
            {
                Name = "picItem",
                Location = new Point(980, 70),
                Size = new Size(200, 200),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(50, 50, 50)
            };
            cmbStatus = new ComboBox
            {
                Name = "cmbStatus",
                Font = new Font("Segoe UI", 11),
                Location = new Point(980, 290),
                Size = new Size(200, 30),
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbStatus.Items.AddRange(Statuses);
            cmbStatus.SelectedIndex = 0;
            this.Controls.Add(txtDetails);
            this.Controls.Add(picItem);
            this.Controls.Add(cmbStatus);
            AddButton("btnUpdateStatus", "Update status", 980, 330, 200, Color.FromArgb(139, 0, 0), BtnUpdateStatus_Click);

            lblMessage = AddLabel("lblMessage", "", 590, 520, 590);
            lblMessage.Height = 60;
        }

        /// <summary>
        /// Adds a fixed-size label, 25 pixels high, to the form and returns it so the caller can
        /// keep it in a field or change it later.
        /// </summary>
        private Label AddLabel(string name, string text, int x, int y, int width)
        {
            var label = new Label
            {
                Name = name,
                Text = text,
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.White,
                Location = new Point(x, y),
                Size = new Size(width, 25),
                AutoSize = false
            };
            this.Controls.Add(label);
            return label;
        }

        private void AddButton(string name, string text, int x, int y, int width, Color backColor, EventHandler onClick)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(x, y),
                Size = new Size(width, 36),
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            button.Click += onClick;
            this.Controls.Add(button);
        }

        /// <summary>
        /// Creates a details-view list with single, full-row selection. HideSelection is off so the
        /// selected row stays visible while another list has focus. Each column is a title and a
        /// width in pixels.
        /// </summary>
        private ListView AddList(string name, int x, int y, int width, int height, params (string Title, int Width)[] columns)
        {
            var list = new ListView
            {
                Name = name,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Font = new Font("Segoe UI", 10),
                Location = new Point(x, y),
                Size = new Size(width, height),
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White
            };
            foreach (var column in columns)
                list.Columns.Add(column.Title, column.Width);
            this.Controls.Add(list);
            return list;
        }

        /// <summary>
        /// Starts the printer loop and the timer, then polls at once instead of waiting five
        /// seconds for the first tick.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            printerService.Start();
            pollTimer.Start();
            await RefreshDataAsync();
        }

        /// <summary>
        /// The timer is stopped first so that no new tick calls into the services after they are
        /// disposed.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            pollTimer.Stop();
            printerService.Dispose();
            orderService.Dispose();
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting for it; calls made before the window
        /// handle exists or after disposal are dropped.
        /// </summary>
        private void OnUi(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        private void ShowConnection(bool connected)
        {
            lblConnection.Text = connected ? "Connected" : "Disconnected";
            lblConnection.ForeColor = connected ? Color.LightGreen : Color.Red;
        }

        private void ShowMessage(string message, Color color)
        {
            lblMessage.Text = message;
            lblMessage.ForeColor = color;
        }

        // ── Polling ─────────────────────────────────────────────────────

        private async Task RefreshDataAsync()
        {
            // A poll does not start while the last one still runs.
            if (isRefreshing) return;
            isRefreshing = true;
            try
            {
                // Becomes true when any dine-in order id or waiter call id was not seen on an
                // earlier poll.
                bool alert = false;
                try
                {
                    var orders = await orderService.GetDineInOrders();
                    // Count runs Add on every order, so all new ids are recorded in one pass, and
                    // the result is the number added; a short-circuiting test would record only up
                    // to the first new id.
                    alert = orders.Count(o => knownOrderIds.Add(o.OrderId)) > 0;
                    // Orders are grouped by table number, and the id and name come from the first
                    // order of each group, with 0 and an empty name when missing. Example: orders
                    // 7 and 9 at table 3, with 7 already read, give one row for table 3 showing
                    // two orders and one unread.
                    tables = orders
                        .GroupBy(o => o.TableNumber)
                        .Select(g => new TableData
                        {
                            TableId = g.First().TableId ?? 0,
                            TableNumber = g.Key,
                            TableName = g.First().TableName ?? "",
                            Orders = g.ToList(),
                            UnreadCount = g.Count(o => !readOrderIds.Contains(o.OrderId))
                        })
                        .OrderBy(t => t.TableNumber)
                        .ToList();
                }
                catch (Exception ex)
                {
                    // The retries are used up: the last lists stay on screen.
                    ShowMessage("Could not load orders: " + ex.Message, Color.Red);
                }

                // These two fetches sit outside the inner try, so a failure here leaves through
                // the finally with no list refilled and no alert played.
                pickupOrders = await orderService.GetPickupOrders();
                waiterCalls = await orderService.GetPendingWaiterCalls();
                alert |= waiterCalls.Count(c => knownCallIds.Add(c.Id)) > 0;
                if (alert)
                    SystemSounds.Exclamation.Play();

                // Each list is keyed by id, and tables by number, so FillList can reselect the
                // same row after refilling.
                FillList(lstTables, tables, t => t.TableNumber.ToString(),
                    t => new[] { $"{t.TableNumber} {t.TableName}", t.Orders.Count.ToString(), t.UnreadCount.ToString() });
                FillList(lstPickupOrders, pickupOrders, o => o.OrderId.ToString(),
                    o => new[] { o.OrderNumber ?? "", o.CustomerName ?? "", o.CustomerPhone ?? "", o.Status ?? "", o.OrderDate.ToLocalTime().ToString("HH:mm") });
                FillList(lstWaiterCalls, waiterCalls, c => c.Id.ToString(),
                    c => new[] { $"{c.TableNumber} {c.TableName}", c.CalledAt.ToLocalTime().ToString("HH:mm"), c.Notes ?? "" });
                // The orders list follows the reselected table, so it is refilled after the tables
                // list.
                ShowTableOrders();

                // The order on view shows its newest data, or nothing once it has left the lists.
                if (selectedOrder != null)
                {
                    // The fresh copy is searched for in the list that matches the order's type:
                    // the pickup list or all orders under the tables.
                    var orders = selectedOrder.OrderType == "pickup" ? pickupOrders : tables.SelectMany(t => t.Orders);
                    selectedOrder = orders.FirstOrDefault(o => o.OrderId == selectedOrder.OrderId);
                    txtDetails.Text = selectedOrder == null ? "" : FormatOrder(selectedOrder);
                    if (selectedOrder == null)
                        picItem.Image = null;
                }
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>
        /// Refills a list and selects again the item with the key that was selected, without
        /// raising the selection handlers.
        /// </summary>
        private void FillList<T>(ListView list, IEnumerable<T> items, Func<T, string> key, Func<T, string[]> columns)
        {
            updatingLists = true;
            // Rows are matched by Name, which holds the key, so the selection follows the item
            // even when its position changes.
            var selectedKey = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Name : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var x in items)
            {
                var item = new ListViewItem(columns(x)) { Name = key(x), Tag = x };
                list.Items.Add(item);
                // Selecting right after Add, while updatingLists is still true, keeps the
                // selection events away from the handlers; a key that is no longer present leaves
                // nothing selected.
                item.Selected = item.Name == selectedKey;
            }
            list.EndUpdate();
            updatingLists = false;
        }

        /// <summary>
        /// Returns the object stored on the selected row, or null when nothing is selected or the
        /// tag is of another type.
        /// </summary>
        private static T? SelectedTag<T>(ListView list) where T : class
        {
            return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as T : null;
        }

        // ── Tables and order details ────────────────────────────────────

        private void LstTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (updatingLists) return;
            var table = SelectedTag<TableData>(lstTables);
            if (table != null)
            {
                // Opening a table reads its orders.
                foreach (var order in table.Orders)
                    readOrderIds.Add(order.OrderId);
                // The row's text is set directly because the list isn't refilled here. The next
                // poll recounts from readOrderIds, which now holds these ids, so only orders that
                // arrive later show as unread.
                table.UnreadCount = 0;
                lstTables.SelectedItems[0].SubItems[2].Text = "0";
            }
            ShowTableOrders();
        }

        /// <summary>
        /// Refills the orders list from the selected table, or empties it when no table is
        /// selected; a previous order selection is kept by id.
        /// </summary>
        private void ShowTableOrders()
        {
            var table = SelectedTag<TableData>(lstTables);
            FillList(lstOrders, table?.Orders ?? new List<Order>(), o => o.OrderId.ToString(),
                o => new[] { "#" + o.OrderId, o.OrderDate.ToLocalTime().ToString("HH:mm"), o.Status ?? "" });
        }

        /// <summary>
        /// Shows the chosen order's details at once and then loads a picture for it in the
        /// background. The updatingLists check comes before any state changes, so refills never
        /// replace the details on view.
        /// </summary>
        private async void ShowSelectedOrder(ListView list)
        {
            var order = SelectedTag<Order>(list);
            if (updatingLists || order == null) return;

            selectedOrder = order;
            txtDetails.Text = FormatOrder(order);
            picItem.Image = null;

            // Only the first item that has an image URL is shown; without one the picture box
            // stays empty.
            var imageUrl = order.Items.FirstOrDefault(i => !string.IsNullOrEmpty(i.ImageUrl))?.ImageUrl;
            if (imageUrl == null) return;
            try
            {
                var bytes = await orderService.LoadImageAsync(imageUrl);
                // Another order may have been selected while the picture loaded.
                if (bytes != null && selectedOrder?.OrderId == order.OrderId && selectedOrder.OrderType == order.OrderType)
                    picItem.Image = Image.FromStream(new MemoryStream(bytes));
            }
            catch (Exception)
            {
                // A picture that times out or can't be read leaves the box empty.
            }
        }

        /// <summary>
        /// Builds the details text: a header that depends on the order type, then customer, time,
        /// status and total, then one line per item with its options, customizations and notes
        /// indented below. Amounts use two decimals, so quantity 2 of an item priced 4.5 reads "2x
        /// Soup   4.50".
        /// </summary>
        private static string FormatOrder(Order order)
        {
            var text = new StringBuilder();
            text.AppendLine(order.OrderType == "pickup"
                ? "Pickup order " + order.OrderNumber
                : $"Table {order.TableNumber} {order.TableName} - order #{order.OrderId}");
            text.AppendLine("Customer: " + order.CustomerName);
            if (!string.IsNullOrEmpty(order.CustomerPhone))
                text.AppendLine("Phone: " + order.CustomerPhone);
            text.AppendLine("Time: " + order.OrderDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            text.AppendLine("Status: " + order.Status);
            text.AppendLine("Total: " + order.TotalAmount.ToString("0.00"));
            if (!string.IsNullOrEmpty(order.Notes))
                text.AppendLine("Notes: " + order.Notes);
            text.AppendLine();
            foreach (var item in order.Items)
            {
                text.AppendLine($"{item.Quantity}x {item.ProductName}   {item.Price:0.00}");
                foreach (var selection in item.Selections)
                    text.AppendLine($"    + {selection.GroupName}: {selection.OptionLabel} (+{selection.ExtraPrice:0.00})");
                if (!string.IsNullOrEmpty(item.Customizations))
                    text.AppendLine("    Customizations: " + item.Customizations);
                if (!string.IsNullOrEmpty(item.Notes))
                    text.AppendLine("    Notes: " + item.Notes);
            }
            return text.ToString();
        }

        // ── Status changes ──────────────────────────────────────────────

        private async void BtnUpdateStatus_Click(object sender, EventArgs e)
        {
            // The order and the status are captured before the await, so a different selection
            // made while the request runs doesn't change what is updated.
            var order = selectedOrder;
            if (order == null)
            {
                ShowMessage("Select an order first", Color.Red);
                return;
            }
            var status = cmbStatus.Text;
            // Pickup orders and all other orders are sent through separate update calls.
            await UpdateAndRefreshAsync(() => order.OrderType == "pickup"
                    ? orderService.UpdatePickupOrderStatus(order.OrderId, status)
                    : orderService.UpdateOrderStatus(order.OrderId, status),
                $"Order #{order.OrderId} set to {status}");
        }

        private async void BtnAcknowledge_Click(object sender, EventArgs e)
        {
            var call = SelectedTag<WaiterCall>(lstWaiterCalls);
            if (call == null)
            {
                ShowMessage("Select a waiter call first", Color.Red);
                return;
            }
            await UpdateAndRefreshAsync(() => orderService.UpdateWaiterCallStatus(call.Id, "acknowledged"),
                $"Call from table {call.TableNumber} acknowledged");
        }

        /// <summary>
        /// Runs the update, reports success and polls at once so the change shows without waiting
        /// for the timer; if a poll is already running, this one is skipped by the guard and the
        /// change appears on a later tick. An exception from either the update or the refresh is
        /// shown as a failed update.
        /// </summary>
        private async Task UpdateAndRefreshAsync(Func<Task> update, string doneMessage)
        {
            try
            {
                await update();
                ShowMessage(doneMessage, Color.LightGreen);
                await RefreshDataAsync();
            }
            catch (Exception ex)
            {
                ShowMessage("Update failed: " + ex.Message, Color.Red);
            }
        }

        // ── Kitchen printer ─────────────────────────────────────────────

        private async void BtnTestPrint_Click(object sender, EventArgs e)
        {
            // TestPrintAsync reports a failed send by returning false; exceptions it lets through,
            // such as one from fetching the printer settings, are caught here.
            try
            {
                bool sent = await printerService.TestPrintAsync();
                ShowMessage(sent ? "Test print sent" : "Test print not sent", sent ? Color.LightGreen : Color.Red);
            }
            catch (Exception ex)
            {
                ShowMessage("Test print failed: " + ex.Message, Color.Red);
            }
        }
    }
}

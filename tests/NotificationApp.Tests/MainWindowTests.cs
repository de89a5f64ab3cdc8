/*
 * Opens Form1 for DEMO-BISTRO against a fresh Stand and waits for the first poll to fill the
 * tables list. Each test then selects rows and clicks buttons, and checks list rows and labels as
 * well as the stand's data file and ticket folder. Data is changed by rewriting the stand's file
 * with Stand.Edit, and the window picks the change up on a later poll, which the test waits for.
 * Helpers find controls by name on the current form.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static NotificationApp.Tests.Stand;

namespace NotificationApp.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Set by WithMainWindow before each body runs. xUnit makes a new instance for each test,
        /// so these fields are not shared between tests.
        /// </summary>
        private Stand stand = null!;
        private Form1 form = null!;

        /// <summary>Opens the main window as Program does after the login, until the body ends.</summary>
        private void WithMainWindow(Action body) => Run(newStand =>
        {
            stand = newStand;
            form = new Form1("DEMO-BISTRO", 1, "Demo Bistro");
            form.Show();
            try
            {
                // Without this wait, Row and Select would index into empty lists and throw.
                WaitFor(() => List("lstTables").Items.Count > 0, "the first poll");
                body();
            }
            finally
            {
                // Runs even when an assertion fails, so the window is closed before Run disposes
                // the stand.
                form.Close();
            }
        });

        private ListView List(string name) => Find<ListView>(form, name);

        /// <summary>
        /// Gives every sub-item text of one row. Index 0 is the item's own text.
        /// </summary>
        private string[] Row(string list, int index) =>
            List(list).Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();

        /// <summary>
        /// Selecting is expected to run the form's selection handlers, which fill the dependent
        /// lists and fields.
        /// </summary>
        private void Select(string list, int index) => List(list).Items[index].Selected = true;

        private void Click(string button) => Find<Button>(form, button).PerformClick();

        [Fact]
        public void TablesCountOrdersAndUnreadUntilOpened() => WithMainWindow(() =>
        {
            // Expected columns: the table number and name, its order count and its unread count.
            Assert.Equal(new[] { "1 Window", "2", "2" }, Row("lstTables", 0));
            Assert.Equal(new[] { "3 Terrace", "1", "1" }, Row("lstTables", 1));

            Select("lstTables", 0);
            // Opening table 1 should clear its unread count and list its two orders.
            Assert.Equal("0", Row("lstTables", 0)[2]);
            Assert.Equal(2, List("lstOrders").Items.Count);

            // Order 106 for table 1 should raise the order count from 2 to 3. The unread count
            // becomes 1 because only the new order is unseen since the table was opened.
            stand.Edit(d => ((JArray)d["orders"]!).Add(new JObject
            {
                ["id"] = 106, ["establishment_id"] = 1, ["table_id"] = 11, ["table_number"] = 1, ["table_name"] = "Window",
                ["status"] = "pending", ["created_at"] = "2026-12-14T12:00:00Z", ["items"] = new JArray()
            }));
            WaitFor(() => Row("lstTables", 0)[1] == "3", "the new order");
            Assert.Equal("1", Row("lstTables", 0)[2]);
            Assert.Equal(3, List("lstOrders").Items.Count);
        });

        [Fact]
        public void OrderDetailsShowItemsAndPicture() => WithMainWindow(() =>
        {
            Select("lstTables", 0);
            Select("lstOrders", 0);

            var details = Find<TextBox>(form, "txtDetails").Text;
            Assert.Contains("Table 1 Window - order #101", details);
            Assert.Contains("2x Cheeseburger   9.50", details);
            Assert.Contains("+ Side: Fries (+0.00)", details);
            Assert.Contains("+ Sauce: BBQ (+0.50)", details);
            Assert.Contains("Customizations: No onions", details);
            Assert.Contains("Notes: Well done", details);
            // The picture loads after the text is shown, so it is waited for.
            WaitFor(() => Find<PictureBox>(form, "picItem").Image != null, "the picture");
        });

        [Fact]
        public void PickupOrdersAreListed() => WithMainWindow(() =>
        {
            Assert.Equal(2, List("lstPickupOrders").Items.Count);
            // Only the first four columns are checked.
            Assert.Equal(new[] { "P-1001", "Eva", "+1 555 0101", "pending" }, Row("lstPickupOrders", 0).Take(4));
        });

        [Fact]
        public void StatusChangesReachTheBackend() => WithMainWindow(() =>
        {
            var message = Find<Label>(form, "lblMessage");
            Click("btnUpdateStatus");
            // Checked at once, since no request is made without a selection.
            Assert.Equal("Select an order first", message.Text);

            Select("lstTables", 0);
            Select("lstOrders", 0);
            // SelectedItem only takes "ready" if the combo box already holds that string.
            Find<ComboBox>(form, "cmbStatus").SelectedItem = "ready";
            Click("btnUpdateStatus");
            WaitFor(() => Row("lstOrders", 0)[2] == "ready", "the refreshed dine-in status");
            Assert.Equal("ready", (string)stand.Record("orders", 101)["status"]!);

            // Completed orders are expected to drop out of the pickup list, so the list shrinks
            // from two to one.
            Select("lstPickupOrders", 0);
            Find<ComboBox>(form, "cmbStatus").SelectedItem = "completed";
            Click("btnUpdateStatus");
            WaitFor(() => List("lstPickupOrders").Items.Count == 1, "the completed pickup order to leave");
            Assert.Equal("completed", (string)stand.Record("pickup_orders", 201)["status"]!);
        });

        [Fact]
        public void AcknowledgedWaiterCallLeavesTheList() => WithMainWindow(() =>
        {
            Assert.Equal("3 Terrace", Row("lstWaiterCalls", 0)[0]);
            Assert.Equal("The bill, please", Row("lstWaiterCalls", 0)[2]);
            Select("lstWaiterCalls", 0);
            Click("btnAcknowledge");
            WaitFor(() => List("lstWaiterCalls").Items.Count == 0, "the call to leave the list");
            var call = stand.Record("waiter_calls", 301);
            Assert.Equal("acknowledged", (string)call["status"]!);
            // The acknowledgement must also leave a time in the record, not a null.
            Assert.NotEqual(JTokenType.Null, call["acknowledged_at"]!.Type);
        });

        [Fact]
        public void ConnectionStatusFollowsTheBackendAndLastListsStay() => WithMainWindow(() =>
        {
            var connection = Find<Label>(form, "lblConnection");
            Assert.Equal("Connected", connection.Text);

            // The stand-in answers 500 while its data file can't be read.
            var data = File.ReadAllText(stand.DataFile);
            // Any text that is not JSON makes the file fail to parse. The window should then show
            // Disconnected but keep the two tables from the last good poll.
            File.WriteAllText(stand.DataFile, "unreadable");
            WaitFor(() => connection.Text == "Disconnected", "the disconnection");
            Assert.Equal(2, List("lstTables").Items.Count);
            Assert.StartsWith("Could not load orders", Find<Label>(form, "lblMessage").Text);

            // Restores the saved text, so the next poll succeeds again.
            File.WriteAllText(stand.DataFile, data);
            WaitFor(() => connection.Text == "Connected", "the reconnection");
        });

        [Fact]
        public void PendingJobIsPrintedAndCounted() => WithMainWindow(() =>
        {
            // Job 401 is pending in the data file and should print with no click. The ticket must
            // begin with ESC @.
            WaitFor(() => Find<Label>(form, "lblPrintedCount").Text == "Printed: 1", "the printed count");
            Assert.Equal("printed", (string)stand.Record("print_jobs", 401)["status"]!);
            // Single also proves that exactly one ticket was written.
            var ticket = File.ReadAllBytes(stand.Tickets().Single());
            Assert.Equal(new byte[] { 0x1B, 0x40 }, ticket.Take(2));
            var text = Encoding.ASCII.GetString(ticket);
            Assert.Contains("TABLE 3", text);
            Assert.Contains("1x Caesar salad", text);
            Assert.Contains("Job #401: printed OK", Find<Label>(form, "lblPrinterStatus").Text);
        });

        [Fact]
        public void TestPrintReachesThePrinter() => WithMainWindow(() =>
        {
            // Waiting for the job's ticket first makes the test print the second file. Tickets
            // sorts by file name, which begins with the time received, so Last gives the test
            // print here.
            WaitFor(() => stand.Tickets().Length == 1, "the pending job's ticket");
            Click("btnTestPrint");
            WaitFor(() => Find<Label>(form, "lblMessage").Text == "Test print sent", "the test print");
            Assert.Contains("TEST TICKET", File.ReadAllText(stand.Tickets().Last()));
        });
    }
}

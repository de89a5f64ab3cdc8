/*
 * Drives LoginForm against a fresh Stand: each test types a key into its combo box, clicks login,
 * then checks the dialog result, the establishment fields, the status label and the SavedKeys.txt
 * file beside the test binaries. Outcomes that need a backend answer are awaited with WaitFor,
 * which pumps the UI thread. Checks that need no request, such as the empty-key message, are
 * asserted at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static NotificationApp.Tests.Stand;

namespace NotificationApp.Tests
{
    public class LoginTests
    {
        private readonly string savedKeysFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SavedKeys.txt");

        /// <summary>
        /// Deletes the remembered-keys file before the body, so a file left by an earlier run
        /// cannot change the combo box items, and again afterwards. The stand that Run passes is
        /// not used here; only its backend is needed.
        /// </summary>
        private void WithBackend(Action body) => Run(stand =>
        {
            File.Delete(savedKeysFile);
            body();
            File.Delete(savedKeysFile);
        });

        /// <summary>
        /// The form is shown before clicking because Button.PerformClick does nothing on a button
        /// that cannot be selected, which includes one on a hidden form.
        /// </summary>
        private static LoginForm Login(string typed)
        {
            var form = new LoginForm();
            form.Show();
            Find<ComboBox>(form, "establishmentKeyComboBox").Text = typed;
            Find<Button>(form, "btnLogin").PerformClick();
            return form;
        }

        [Fact]
        public void KnownKeyClosesTheDialogWithItsEstablishment() => WithBackend(() =>
        {
            // The spaces and lower case are there to show that the key is expected to be trimmed
            // and upper-cased before it is checked and stored.
            var form = Login("  demo-bistro ");
            WaitFor(() => form.DialogResult == DialogResult.OK, "the login to succeed");

            Assert.Equal("DEMO-BISTRO", form.EstablishmentKey);
            Assert.Equal(1, form.EstablishmentId);
            Assert.Equal("Demo Bistro", form.EstablishmentName);
        });

        [Fact]
        public void UnknownOrEmptyKeyIsRefusedAndCancelEnds() => WithBackend(() =>
        {
            using var form = Login("nobody");
            var status = Find<Label>(form, "lblStatus");
            WaitFor(() => status.Text == "Invalid establishment key", "the key to be refused");
            Assert.Equal("", Find<ComboBox>(form, "establishmentKeyComboBox").Text);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);

            // Asserted without WaitFor, so the form must report the empty key before PerformClick
            // returns.
            Find<Button>(form, "btnLogin").PerformClick();
            Assert.Equal("Please enter establishment key", status.Text);

            Find<Button>(form, "btnCancel").PerformClick();
            Assert.Equal(DialogResult.Cancel, form.DialogResult);
        });

        [Fact]
        public void RememberedKeysComeFirstAtMostTenAndAreOffered() => WithBackend(() =>
        {
            // The file order is K1, DEMO-BISTRO, K2. After logging in with that key it should move
            // to the front, and the duplicate should go, leaving DEMO-BISTRO, K1, K2.
            File.WriteAllText(savedKeysFile, "K1\nDEMO-BISTRO\nK2");
            var form = Login("demo-bistro");
            WaitFor(() => form.DialogResult == DialogResult.OK, "the login to succeed");
            Assert.Equal(new[] { "DEMO-BISTRO", "K1", "K2" }, File.ReadAllText(savedKeysFile).Split('\n'));

            // With ten keys already saved, the new key goes first and K10 is dropped: CORNER-CAFE,
            // K1 … K9, ten in all.
            var ten = Enumerable.Range(1, 10).Select(i => "K" + i).ToArray();
            File.WriteAllText(savedKeysFile, string.Join("\n", ten));
            form = Login("corner-cafe");
            WaitFor(() => form.DialogResult == DialogResult.OK, "the login to succeed");
            var expected = new[] { "CORNER-CAFE" }.Concat(ten.Take(9)).ToArray();
            Assert.Equal(expected, File.ReadAllText(savedKeysFile).Split('\n'));

            // A new form, never shown, should already offer the saved keys in file order and
            // preselect the first.
            using var next = new LoginForm();
            var keyBox = Find<ComboBox>(next, "establishmentKeyComboBox");
            Assert.Equal(expected, keyBox.Items.Cast<string>().ToArray());
            Assert.Equal("CORNER-CAFE", keyBox.Text);
        });
    }
}

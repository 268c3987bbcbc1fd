/*
 * Helpers that find and operate the window's controls, shared with BoardTests, plus a test that
 * edits a step list with no board connected. Find searches the control tree depth-first. Click,
 * Rows and Select use it to press a button by its text, read the grid and move its current row.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telnolio.DelayLine.Desktop.Tests
{
    public class MainFormTests
    {
        internal static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                // Returns the first match in control order and still searches the children of any
                // child that fails. A null result means nothing matched, and Click then throws
                // NullReferenceException.
                var found = child as T != null && match((T)child) ? (T)child : Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        internal static void Click(Form form, string text)
        {
            Find<Button>(form, b => b.Text == text).PerformClick();
        }

        internal static string[] Rows(Form form)
        {
            return Find<DataGridView>(form, g => true).Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells[1].Value + " " + r.Cells[2].Value).ToArray();
        }

        internal static void Select(Form form, int row)
        {
            var grid = Find<DataGridView>(form, g => true);
            grid.CurrentCell = grid.Rows[row].Cells[0];
        }

        [Fact]
        public void StepsAreEditedOffline()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var form = new MainForm())
            {
                form.Show();
                var hold = Find<NumericUpDown>(form, n => true);
                Click(form, "Bit 01"); Click(form, "Bit 03"); Click(form, "Add step");
                Click(form, "Bypass"); hold.Value = 2000; Click(form, "Add step");
                Assert.Equal(new[] { "Bits 1, 3 1,000", "Optical bypass 2,000" }, Rows(form));

                // Selecting a row does not load it, so the updated step is bit 19 alone on top of
                // the bypassed buttons.
                Select(form, 0); Click(form, "Bit 19"); hold.Value = 500; Click(form, "Update step");
                Assert.Equal(new[] { "Bits 19 500", "Optical bypass 2,000" }, Rows(form));
                Click(form, "Down");
                Assert.Equal(new[] { "Optical bypass 2,000", "Bits 19 500" }, Rows(form));
                Click(form, "Up");
                Assert.Equal(new[] { "Bits 19 500", "Optical bypass 2,000" }, Rows(form));

                // Apply step loads the selected row's bits and hold, which overrides the Bit 02
                // click.
                Select(form, 1); Click(form, "Bit 02"); Select(form, 0); Click(form, "Apply step");
                Assert.Equal(500, hold.Value);
                Assert.Equal("1 of 19 delay bits active", Find<Label>(form, l => l.Text.EndsWith("active")).Text);
                Click(form, "Remove");
                Assert.Equal(new[] { "Optical bypass 2,000" }, Rows(form));
            }
        }
    }
}

/*
 * Checks that the main window, built with an empty container and no presenter, saves the size it
 * has when disposed and that a new instance starts at that size.
 */
using System.Drawing;
using NordaDex.Common.Ioc;
using NordaDex.Core.Ioc;
using Xunit;

namespace NordaDex.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void The_window_size_is_restored_on_the_next_start()
        {
            // No presenter: the window alone, with the user settings it saves and restores.
            ServiceLocator.SetContainerProvider(() => new SimpleContainer());
            var first = Ui.Run(() => new MainForm());
            // Both offsets keep the new size above MinimumSize, so the form does not clamp it and
            // the restored size can be compared exactly.
            var size = new Size(first.MinimumSize.Width + 101, first.MinimumSize.Height + 57);
            Ui.Run(() => { first.Size = size; first.Dispose(); return true; });

            var next = Ui.Run(() => new MainForm());
            Assert.Equal(size, next.Size);
            Ui.Run(() => { next.Dispose(); return true; });
            ServiceLocator.SetContainerProvider(null);
        }
    }
}

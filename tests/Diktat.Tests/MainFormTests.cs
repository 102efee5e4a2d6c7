using System.Windows.Forms;
using Xunit;

namespace Diktat.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartWithoutEngineSaysSo()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    var status = Ui.Get<Label>(form, "lblStatus");
                    Assert.True(Ui.Until(() => status.Text.Contains("diktat-whisper.exe fehlt")), status.Text);
                }
            });
        }
    }
}

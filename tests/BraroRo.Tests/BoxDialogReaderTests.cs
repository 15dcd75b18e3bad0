using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BraroRo.Tests
{
    // Needs a screen: run under Xvfb with a 24-bit display.
    public class BoxDialogReaderTests : IDisposable
    {
        static readonly Rectangle Game = new Rectangle(100, 80, 640, 400), Dialog = new Rectangle(200, 150, 240, 96), Band = new Rectangle(16, 12, 208, 28);
        readonly string png = Path.GetTempFileName();
        readonly BoxDefinition golden = new BoxDefinition { id = 17012, name = "Dolunay Kutusu" }, lucky = new BoxDefinition { id = 17013, name = "Şans Kutusu" };
        Form form;

        public void Dispose()
        {
            form.Invoke((Action)form.Close);
            File.Delete(png);
        }

        static Bitmap Draw(string name, bool reference)
        {
            var bitmap = new Bitmap(reference ? Dialog.Width : Game.Width, reference ? Dialog.Height : Game.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(16, 24, 32));
                if (name == null) return bitmap;
                var at = reference ? Point.Empty : Dialog.Location;
                for (var x = 0; x < Dialog.Width; x += 8)
                    using (var brush = new SolidBrush(Color.FromArgb(40 + x / 4, 50, 90 - x / 8)))
                        graphics.FillRectangle(brush, at.X + x, at.Y, 8, Dialog.Height);
                var band = new Rectangle(at.X + Band.X, at.Y + Band.Y, Band.Width, Band.Height);
                graphics.SetClip(band);
                graphics.Clear(reference ? Color.Transparent : Color.FromArgb(28, 37, 51));
                using (var font = new Font("Tahoma", 15, GraphicsUnit.Pixel))
                    graphics.DrawString(reference ? "" : name, font, Brushes.Wheat, band.X + 20, band.Y + 5);
            }
            return bitmap;
        }

        void Show(string name)
        {
            var screen = Draw(name, false);
            if (form == null)
            {
                var shown = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Game, BackgroundImage = screen };
                    form.Shown += (_, __) => shown.Set();
                    Application.Run(form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                shown.WaitOne();
            }
            form.Invoke((Action)(() =>
            {
                form.BackgroundImage = screen;
                form.Refresh();
            }));
            Thread.Sleep(500);
        }

        [Fact]
        public async Task ReadsTheBoxAndPlacesTheButtonUnderTheDialog()
        {
            using (var reference = Draw("", true)) reference.Save(png, ImageFormat.Png);
            var reader = new BoxDialogReader(new[] { golden, lucky });
            reader.Prime(png);
            var bounds = new System.Windows.Rect(Game.X, Game.Y, Game.Width, Game.Height);
            bool warmup;

            Show(golden.name);
            var found = await reader.Find(bounds, false);
            Assert.Same(golden, found.Box);
            Assert.Equal(new System.Windows.Rect(Game.X + Dialog.X, Game.Y + Dialog.Bottom, Dialog.Width, 32), found.Button);
            Assert.Same(golden, reader.FindKnown(bounds).Box);
            Assert.True(reader.HasReferenceLayout(bounds));

            Show(lucky.name);
            Assert.Null(reader.FindKnown(bounds, out warmup));
            Assert.True(warmup);
            Assert.Same(lucky, (await reader.Find(bounds, true)).Box);
            Assert.Same(lucky, reader.FindKnown(bounds).Box);

            Show(null);
            Assert.Null(reader.FindKnown(bounds, out warmup));
            Assert.False(warmup);
            Assert.Null(await reader.Find(bounds, false));
        }
    }
}

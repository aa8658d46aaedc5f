/*
 * Tests drive the ExifPhotoSP form through real Windows Forms calls: startup through the assembly
 * entry point, the camera button, and the exit menu item. xUnit creates a new instance for each
 * test, so each test gets its own temp folder, created in the constructor and removed in Dispose.
 * The camera stub reads CAMERA_PICTURE, so the helpers set it before clicking. A WinForms timer
 * closes other forms so that blocking calls return. The JPEG test then walks the written Exif
 * bytes by hand.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ExifPhotoSP.Tests
{
   /// <summary>
   /// ExifPhotoSP の起動・撮影・終了を実際のフォームで確かめるテスト
   /// </summary>
   public class ExifPhotoSPTests : IDisposable
   {
      private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

      public ExifPhotoSPTests()
      {
         Directory.CreateDirectory(dir);
      }

      public void Dispose()
      {
         // Environment variables are process-wide, so clearing this keeps a later test from
         // copying a picture in a deleted folder.
         Environment.SetEnvironmentVariable("CAMERA_PICTURE", null);
         Directory.Delete(dir, true);
      }

      /// <summary>
      /// form 以外の開いているフォーム (メッセージボックス) を閉じ続けるタイマーを起動します
      /// </summary>
      private static Timer CloseOtherForms(Form form, Action<Form> onTick)
      {
         Timer timer = new Timer();
         timer.Interval = 100;
         timer.Tick += delegate
         {
            onTick(form);
            // The list is copied with ToArray because closing a form changes OpenForms while it is
            // being walked; onTick runs first so it can read a form before it closes.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
            {
               f.Close();
            }
         };
         timer.Start();
         return timer;
      }

      /// <summary>
      /// CAMERA_PICTURE を picture にしてカメラ起動ボタンを押します
      /// </summary>
      private ExifPhotoSP ClickStartCamera(string picture)
      {
         Environment.SetEnvironmentVariable("CAMERA_PICTURE", picture);
         ExifPhotoSP form = new ExifPhotoSP();
         form.Show();
         // Ticks only arrive while the click handler pumps messages, for example inside a message
         // box, so a message box cannot block the test forever.
         Timer timer = CloseOtherForms(form, delegate { });
         ((Button)form.Controls["StartCamera"]).PerformClick();
         timer.Dispose();
         return form;
      }

      [Fact]
      public void Main_ShowsFormWithCameraButtonAndMenus()
      {
         string shown = null;
         // With form null every open form is closed, including the main one, which ends the
         // message loop so that Invoke returns.
         Timer timer = CloseOtherForms(null, delegate
         {
            ExifPhotoSP form = Application.OpenForms.OfType<ExifPhotoSP>().FirstOrDefault();
            if (form != null && shown == null)
            {
               shown = form.Controls["StartCamera"].Text + " " + form.Menu.MenuItems[0].Text + " " + form.Menu.MenuItems[1].Text;
            }
         });
         // Runs the program's parameterless Main on this thread; it blocks until the timer closes
         // the form.
         typeof(ExifPhotoSP).Assembly.EntryPoint.Invoke(null, null);
         timer.Dispose();

         Assert.Equal("カメラ起動 編集 機能", shown);
      }

      [Fact]
      public void StartCamera_WritesNextNumberedJpegWithExifAndDeletesShot()
      {
         string picture = Path.Combine(dir, "shot.jpg");
         using (Bitmap bmp = new Bitmap(32, 24))
         {
            bmp.Save(picture, ImageFormat.Jpeg);
         }
         // Because 000001.jpg already exists, the photo is expected to take the next number,
         // 000002.jpg.
         File.WriteAllText(Path.Combine(dir, "000001.jpg"), "");

         using (ExifPhotoSP form = ClickStartCamera(picture))
         {
            Assert.NotNull(((PictureBox)form.Controls["pictureBox1"]).Image);
         }

         string output = Path.Combine(dir, "000002.jpg");
         // CAMERA001.jpg, the stub's copy, is gone, while the source shot.jpg stays.
         Assert.Equal(new[] { "000001.jpg", "000002.jpg", "shot.jpg" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
         byte[] shot = File.ReadAllBytes(picture);
         byte[] written = File.ReadAllBytes(output);
         // The big-endian segment length counts its own two bytes, so 4 plus it skips SOI and the
         // whole APP1; a length of 300 gives offset 304.
         int segment = 4 + written[4] * 256 + written[5];
         Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 }, written.Take(4));
         // Everything after the original SOI follows unchanged.
         Assert.Equal(shot.Skip(2), written.Skip(segment));
         // Exif IFD のエントリの後には次の IFD へのポインタ 0 が続く
         int tiff = 12;
         // The TIFF header begins after SOI, marker, length and the six-byte Exif id; BitConverter
         // reads little-endian here, so Intel order is assumed.
         int ifd0 = tiff + BitConverter.ToInt32(written, tiff + 4);
         // Each 12-byte entry starts with its tag; 0x8769 points to the Exif IFD, and Single fails
         // if it is absent or repeated.
         int exifOffset = Enumerable.Range(0, BitConverter.ToInt16(written, ifd0)).Select(i => ifd0 + 2 + 12 * i).Single(e => BitConverter.ToUInt16(written, e) == 0x8769);
         int exifIfd = tiff + BitConverter.ToInt32(written, exifOffset + 8);
         Assert.Equal(0, BitConverter.ToInt32(written, exifIfd + 2 + 12 * BitConverter.ToInt16(written, exifIfd)));
         using (Image image = Image.FromFile(output))
         {
            Assert.Equal("SHARP\0", Encoding.ASCII.GetString(image.GetPropertyItem(0x010F).Value));
            Assert.Equal("W-ZERO3\0", Encoding.ASCII.GetString(image.GetPropertyItem(0x0110).Value));
            // Tag 0x9003 holds the original date as ASCII with a trailing NUL; it must be within a
            // minute of local now.
            DateTime original = DateTime.ParseExact(Encoding.ASCII.GetString(image.GetPropertyItem(0x9003).Value).TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss", null);
            Assert.True((DateTime.Now - original).Duration() < TimeSpan.FromMinutes(1));
         }
      }

      [Fact]
      public void StartCamera_NotJpeg_WritesNothingAndKeepsShot()
      {
         string picture = Path.Combine(dir, "shot.png");
         File.WriteAllText(picture, "not a jpeg");

         ClickStartCamera(picture).Dispose();

         // The empty folder gives the stub CAMERA001, which stays, and no numbered jpg is written.
         Assert.Equal(new[] { "CAMERA001.png", "shot.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
      }

      [Fact]
      public void Exit_ClosesForm()
      {
         ExifPhotoSP form = new ExifPhotoSP();
         form.Show();

         // The second top menu is 機能; its first item closes the form, which disposes it because it
         // was not shown modally.
         form.Menu.MenuItems[1].MenuItems[0].PerformClick();

         Assert.True(form.IsDisposed);
      }
   }
}

/*
 * Runs a single form that opens the device camera for a still picture, then rewrites the captured
 * JPEG under the next free six-digit name in the same folder, with an Exif APP1 segment inserted
 * right after the start-of-image marker. StartCamera_Click drives the flow: it shows the capture
 * dialog, checks the first two bytes, calls AddExif to write the segment into the new stream,
 * copies the remaining image data, deletes the original capture and shows the result. AddExif
 * builds the whole segment in an ArrayList first, because string offsets and the segment length
 * are known only after later bytes are appended, and back-patches them before writing.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.WindowsMobile.Forms;

namespace ExifPhotoSP
{
   /// <summary>
   /// アプリケーションのエントリポイントを持つクラス
   /// </summary>
   static class Program
   {
      /// <summary>
      /// 処理開始メソッドです
      /// </summary>
      [MTAThread]
      static void Main()
      {
         // Application.Run blocks on this form's message loop until the form closes, which the
         // exit menu item triggers through menuItem3_Click.
         Application.Run(new ExifPhotoSP());
      }
   }

   /// <summary>
   /// ExifPhotoSPクラス
   /// </summary>
   public class ExifPhotoSP : System.Windows.Forms.Form
   {
      /// <summary>
      /// InitializeComponent never assigns components, so it stays null and Dispose skips it.
      /// </summary>
      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.MainMenu mainMenu1;
      private System.Windows.Forms.Button StartCamera;
      private System.Windows.Forms.PictureBox pictureBox1;
      private System.Windows.Forms.MenuItem menuItem1;
      private System.Windows.Forms.MenuItem menuItem2;
      private System.Windows.Forms.MenuItem menuItem3;

      /// <summary>
      /// コンストラクタです
      /// </summary>
      public ExifPhotoSP()
      {
         // Visual Studios ジェネレートコードを実行
         InitializeComponent();
      }

      /// <summary> 
      /// 使用中のリソースをすべてクリーンアップします。
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         // Designer components are disposed only on an explicit Dispose (disposing true), not from
         // finalization; the base call runs either way.
         if( disposing && (components != null) )
         {
            components.Dispose();
         }
         base.Dispose( disposing );
      }

      #region Windows フォーム デザイナで生成されたコード
      /// <summary> 
      /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
      /// コード エディタで変更しないでください。
      /// </summary>
      private void InitializeComponent()
      {
         this.mainMenu1 = new System.Windows.Forms.MainMenu();
         this.StartCamera = new System.Windows.Forms.Button();
         this.pictureBox1 = new System.Windows.Forms.PictureBox();
         this.menuItem1 = new System.Windows.Forms.MenuItem();
         this.menuItem2 = new System.Windows.Forms.MenuItem();
         this.menuItem3 = new System.Windows.Forms.MenuItem();
         this.SuspendLayout();
         // 
         // mainMenu1
         // 
         this.mainMenu1.MenuItems.Add(this.menuItem1);
         this.mainMenu1.MenuItems.Add(this.menuItem2);
         // 
         // StartCamera
         // 
         this.StartCamera.Dock = System.Windows.Forms.DockStyle.Top;
         this.StartCamera.Location = new System.Drawing.Point(0, 0);
         this.StartCamera.Name = "StartCamera";
         this.StartCamera.Size = new System.Drawing.Size(240, 20);
         this.StartCamera.TabIndex = 0;
         this.StartCamera.Text = "カメラ起動";
         this.StartCamera.Click += new System.EventHandler(this.StartCamera_Click);
         // 
         // pictureBox1
         // 
         this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
         this.pictureBox1.Location = new System.Drawing.Point(0, 20);
         this.pictureBox1.Name = "pictureBox1";
         this.pictureBox1.Size = new System.Drawing.Size(240, 248);
         this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
         // 
         // menuItem1
         // 
         this.menuItem1.Text = "編集";
         // 
         // menuItem2
         // 
         this.menuItem2.MenuItems.Add(this.menuItem3);
         this.menuItem2.Text = "機能";
         // 
         // menuItem3
         // 
         this.menuItem3.Text = "終了";
         this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
         //       
         // ExifPhotoSP
         //       
         this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
         this.AutoScroll = true;
         this.ClientSize = new System.Drawing.Size(240, 268);
         this.Controls.Add(this.pictureBox1);
         this.Controls.Add(this.StartCamera);
         this.Menu = this.mainMenu1;
         this.Name = "ExifPhotoSP";
         this.Text = "ExifPhotoSP";
         this.ResumeLayout(false);
      }
      #endregion

      /// <summary>
      /// Handles the capture button. Each error path after the output file is created closes its
      /// streams and returns, leaving the captured file in place; only a completed copy deletes the
      /// capture.
      /// </summary>
      private void StartCamera_Click(object sender, System.EventArgs e)
      {
         CameraCaptureDialog captureDialog = new CameraCaptureDialog();

         captureDialog.Title = "ZERO3ExifPhoto";
         captureDialog.StillQuality = CameraCaptureStillQuality.Default;

         captureDialog.Mode = CameraCaptureMode.Still;
         // Picks the capture resolution from the form's shape: a form wider than tall asks for
         // 1280x1024, the default 240x268 form asks for 1024x1280.
         if (this.Width > this.Height)
         {
            captureDialog.Resolution = new Size(1280, 1024);
         }
         else
         {
            captureDialog.Resolution = new Size(1024, 1280);
         }

         // Starts as No so the finally block has a value to show even if ShowDialog throws; the
         // exception then leaves the handler before the OK check.
         DialogResult result = DialogResult.No;
         try
         {
            result = captureDialog.ShowDialog();
         }
         finally
         {
            // Shows the dialog result text on every path, including cancel.
            MessageBox.Show(result.ToString());
         }
         if (result == DialogResult.OK)
         {
            String outputDir = Path.GetDirectoryName(captureDialog.FileName);
            String outputFile = string.Empty;
            FileStream fs1 = new FileStream(captureDialog.FileName, FileMode.Open);
            BinaryReader rbin = new BinaryReader(fs1);

            FileStream fs2;

            // Read after the dialog closes; this one value becomes every date string AddExif
            // writes.
            DateTime satsuDate = DateTime.Now;
            // Probes 000001.jpg, 000002.jpg and so on in the capture's folder and stops at the
            // first name that doesn't exist; with the first two taken, outputFile becomes
            // 000003.jpg. The loop has no upper bound.
            for (int i = 1; ; i++)
            {
               outputFile = i.ToString("000000") + ".jpg";
               if (!File.Exists(Path.Combine(outputDir, outputFile)))
               {
                  break;
               }
            }
            try
            {
               // CreateNew throws if the name was created after the probe, which lands in the
               // catch below instead of overwriting a file.
               fs2 = new FileStream(Path.Combine(outputDir, outputFile), FileMode.CreateNew);
            }
            catch
            {
               fs1.Close();
                MessageBox.Show("予期せぬエラーが発生しました。出力ファイルの設定を確認してください", 
                   "エラー",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Exclamation,
                   MessageBoxDefaultButton.Button1);

               StartCamera.Enabled = true;
               return;
            }
            // Counts bytes already copied from the input; it reaches 2 once the start-of-image
            // marker FF D8 has been checked and copied.
            int count = 0;

            try
            {
               while (true)
               {
                  byte bindata = rbin.ReadByte();
                  // The input must begin with the JPEG start-of-image marker; other leading bytes
                  // throw into the catch below, which deletes the partial output.
                  if (count == 0 && bindata != 0xFF)
                  {
                     throw new Exception("画像ファイルが不正です");
                  }
                  if (count == 1 && bindata != 0xD8)
                  {
                     throw new Exception("画像ファイルが不正です");
                  }
                  // The third byte read is held back until the APP1 segment is written, so the new
                  // segment sits directly after the start-of-image marker and before the capture's
                  // own first segment.
                  if (count == 2)
                  {
                     AddExif(fs2, satsuDate);
                     fs2.WriteByte(bindata);
                     break;
                  }
                  fs2.WriteByte(bindata);
                  count++;
               }
               // count is 2 here, so the buffer is sized to the input length minus the two marker
               // bytes and is filled by reading fs1 from its current position.
               byte[] data2 = new byte[(int)fs1.Length - count];
               fs1.Read(data2, 0, (int)fs1.Length - count);
               fs2.Write(data2, 0, data2.Length - 1);
            }
            catch (Exception e1)
            {
               fs1.Close();
               fs2.Close();
               File.Delete(Path.Combine(outputDir, outputFile));
               MessageBox.Show("処理に失敗しました：" + e1.Message);
               StartCamera.Enabled = true;
               return;
            }

            fs1.Close();
            fs2.Close();
            File.Delete(captureDialog.FileName);
            pictureBox1.Image = new Bitmap(Path.Combine(outputDir, outputFile));
         }
      }

      /// <summary>
      /// デジカメのExif情報をそれっぽく偽装するメソッド
      /// </summary>
      /// <param name="fs2">出力Jpeg画像のストリーム</param>
      /// <param name="satsuDate">撮影日付</param>
      private void AddExif(FileStream fs2, DateTime satsuDate)
      {
         //Jpegヘッダ
         fs2.WriteByte(0xFF);
         // The marker goes straight to the stream; the list built below starts with the two-byte
         // segment length, which JPEG counts as part of the segment, so it can be patched at the
         // end.
         fs2.WriteByte(0xE1);

         //Exifを付加
         string description = "W-ZERO3 Exif Photo";
         string maker = "SHARP";
         string model = "W-ZERO3";
         // Index 0-1 will hold the length, 2-7 the Exif header, and the TIFF header starts at
         // index 8, so every offset written later is exif.Count - 8, relative to that header as
         // TIFF requires.
         ArrayList exif = new ArrayList();

         //Exifヘッダここから
         //Exif Header
         exif.Add((byte)0x0);
         exif.Add((byte)0x0);
         exif.Add((byte)0x45);
         exif.Add((byte)0x78);
         exif.Add((byte)0x69);
         exif.Add((byte)0x66);
         exif.Add((byte)0x0);
         exif.Add((byte)0x0);
         //TIFF Header
         exif.Add((byte)0x49);
         exif.Add((byte)0x49);
         exif.Add((byte)0x2a);
         exif.Add((byte)0x0);
         exif.Add((byte)0x08);
         exif.Add((byte)0x0);
         exif.Add((byte)0x0);
         exif.Add((byte)0x0);
         // The first IFD declares six 12-byte entries (tag, type, count, then a 4-byte value or
         // offset), so its entries fill indices 18 to 89 and its next-IFD link ends at index 93.
         exif.Add((byte)0x06);
         exif.Add((byte)0x0);
         exif.Add((byte)0x0e);
         exif.Add((byte)0x01);
         exif.Add((byte)0x02);
         exif.Add((byte)0x0);

         byte[] descriptionB = Encoding.ASCII.GetBytes(description);
         // Each string's count includes the terminating zero appended after it later, so a 17-byte
         // string gets a count of 18.
         byte[] byteConverter = BitConverter.GetBytes(descriptionB.Length + 1);

         foreach (byte b in byteConverter)
         {
            exif.Add(b);
         }

         // Remembers where this entry's 4-byte offset slot is, zero-filled until the string's
         // position is known; the other dic_data values do the same. For this first entry the slot
         // is index 26.
         int dic_data = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         exif.Add((byte)0x0f);
         exif.Add((byte)0x01);
         exif.Add((byte)0x02);
         exif.Add((byte)0x00);

         byte[] makerB = Encoding.ASCII.GetBytes(maker);
         byteConverter = BitConverter.GetBytes(makerB.Length + 1);

         foreach (byte b in byteConverter)
         {
            exif.Add(b);
         }

         int dic_data2 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         exif.Add((byte)0x10);
         exif.Add((byte)0x01);
         exif.Add((byte)0x02);
         exif.Add((byte)0x00);

         byte[] modelB = Encoding.ASCII.GetBytes(model);
         byteConverter = BitConverter.GetBytes(modelB.Length + 1);

         foreach (byte b in byteConverter)
         {
            exif.Add(b);
         }
         int dic_data3 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         exif.Add((byte)0x31);
         exif.Add((byte)0x01);
         exif.Add((byte)0x02);
         exif.Add((byte)0x00);

         byte[] softwareB = Encoding.ASCII.GetBytes("Example Studio0.4");

         byteConverter = BitConverter.GetBytes(softwareB.Length + 1);

         foreach (byte b in byteConverter)
         {
            exif.Add(b);
         }

         int dic_data4 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);


         // The format always yields 19 characters; with the trailing zero that is the count of 20
         // (0x14) used here and in the two date entries of the Exif IFD.
         byte[] datetime_b = Encoding.ASCII.GetBytes(satsuDate.ToString("yyyy:MM:dd HH:mm:ss"));//撮影日時

         exif.Add((byte)0x32);
         exif.Add((byte)0x01);
         exif.Add((byte)0x02);
         exif.Add((byte)0x00);
         exif.Add((byte)0x14);//文字列長
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         //ポインタ   
         int dic_data5 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         //Exif IFD
         exif.Add((byte)0x69);
         exif.Add((byte)0x87);
         exif.Add((byte)0x04);
         exif.Add((byte)0x00);
         exif.Add((byte)0x01);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         //ポインタ
         int dic_data6 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         // Next-IFD link left zero, so this IFD ends its chain.
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         // exif.Count is 94 here, so the first string starts at offset 86 from the TIFF header;
         // each later patch likewise records the current end before appending the next string and
         // its zero.
         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         int byte_pointer = dic_data;


         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in descriptionB)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data2;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in makerB)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data3;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in modelB)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         // Strings are appended as description, maker, model, date, software, so the date's offset
         // goes into dic_data5 before the software's goes into dic_data4; slots are matched by
         // variable, not by order.
         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data5;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in datetime_b)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data4;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in softwareB)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         // The Exif IFD begins at the current end, right after the last string, so its offset
         // fills the pointer entry's slot.
         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data6;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         //exif2
         string userComment = "この写真は、ExifPhotoSP(by Example Studio)を使用して作成されました";

         // Exif IFD with four entries; the 0x9000 entry has type 7 and keeps its four bytes inline
         // in the value field, so it needs no patch.
         exif.Add((byte)0x04);
         exif.Add((byte)0x00);
         exif.Add((byte)0x03);//0x9003
         exif.Add((byte)0x90);

         exif.Add((byte)0x02);//ASCII
         exif.Add((byte)0x00);
         exif.Add((byte)0x14);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         int dic_data7 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);


         exif.Add((byte)0x04);//0x9004
         exif.Add((byte)0x90);
         exif.Add((byte)0x02);//ASCII
         exif.Add((byte)0x00);
         exif.Add((byte)0x14);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         int dic_data8 = exif.Count;
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);


         exif.Add((byte)0x00);//0x9000
         exif.Add((byte)0x90);
         exif.Add((byte)0x07);
         exif.Add((byte)0x00);
         exif.Add((byte)0x04);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x30);
         exif.Add((byte)0x32);
         exif.Add((byte)0x31);
         exif.Add((byte)0x30);

         // Always true for the constant above. Encoding.Default uses the device's default code
         // page, so the declared count is that encoding's byte length plus 8 prefix bytes and a
         // trailing zero.
         if (userComment.Length != 0)
         {
            exif.Add((byte)0x86);//0x9286
            exif.Add((byte)0x92);
            exif.Add((byte)0x07);
            exif.Add((byte)0x00);
            byte[] a = Encoding.Default.GetBytes(userComment);
            byteConverter = BitConverter.GetBytes(a.Length + 1 + 8);

            foreach (byte b in byteConverter)
            {
               exif.Add(b);
            }

            // Reuses dic_data5 for the comment's offset slot; the first IFD's date slot was
            // already patched, so its old position is no longer needed.
            dic_data5 = exif.Count;
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
         }

         //次のIFDへのポインタ(無し)
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);
         exif.Add((byte)0x00);

         // The first date string follows the next-IFD link and its offset fills the 0x9003 slot;
         // an identical copy follows for 0x9004.
         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data7;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in datetime_b)
         {
            exif.Add(b);//撮影日時書き込み
         }

         exif.Add((byte)0x00);

         byteConverter = BitConverter.GetBytes(exif.Count - 8);

         byte_pointer = dic_data8;

         foreach (byte b in byteConverter)
         {
            exif[byte_pointer] = b;
            byte_pointer++;
         }

         foreach (byte b in datetime_b)
         {
            exif.Add(b);
         }

         exif.Add((byte)0x00);

         if (userComment.Length != 0)
         {
            byteConverter = BitConverter.GetBytes(exif.Count - 8);

            byte_pointer = dic_data5;
            foreach (byte b in byteConverter)
            {
               exif[byte_pointer] = b;
               byte_pointer++;
            }

            // Eight zero bytes precede the comment text, matching the extra 8 in its count; with
            // the trailing zero, the bytes written equal the declared count.
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            exif.Add((byte)0x00);
            byte[] d = Encoding.Default.GetBytes(userComment);
            foreach (byte b in d)
            {
               exif.Add(b);
            }
            exif.Add((byte)0x00);
         }

         // The length includes the two length bytes at index 0 and 1 but not the FF E1 marker, as
         // JPEG segment lengths do; the bytes are swapped so the high byte comes first, e.g. 300
         // gives 0x01 then 0x2C.
         byteConverter = BitConverter.GetBytes((short)exif.Count);

         exif[0] = byteConverter[1];
         exif[1] = byteConverter[0];

         //E1までぶちこんだ
         foreach (object o in exif)
         {
            // Each element is a boxed byte, so the cast unboxes it; the segment lands after the
            // marker and before StartCamera_Click writes the held-back byte.
            fs2.WriteByte((byte)o);//Exif書き込み
         }
      }

      /// <summary>
      /// Closing the only form ends Application.Run in Main and with it the program.
      /// </summary>
      private void menuItem3_Click(object sender, EventArgs e)
      {
         this.Close();
      }
   }
}

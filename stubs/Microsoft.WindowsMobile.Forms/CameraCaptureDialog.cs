// 電話機 (W-ZERO3) のカメラの代わりのスタブです。カメラはデバイスなので作り直しません。
// ShowDialog() は環境変数 CAMERA_PICTURE が指す画像ファイルを同じフォルダの新しいファイルへ
// コピーして「撮影」します。
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
   /// <summary>
   /// 静止画の画質
   /// </summary>
   public enum CameraCaptureStillQuality
   {
      Default
   }

   /// <summary>
   /// 撮影モード
   /// </summary>
   public enum CameraCaptureMode
   {
      Still
   }

   /// <summary>
   /// カメラ撮影ダイアログ (スタブ)
   /// </summary>
   public class CameraCaptureDialog
   {
      /// <summary>
      /// Title, StillQuality, Mode and Resolution are stored but never read in this stub, so the
      /// copy keeps the source image as it is; the real dialog applies them to the capture.
      /// </summary>
      public string Title { get; set; }
      public CameraCaptureStillQuality StillQuality { get; set; }
      public CameraCaptureMode Mode { get; set; }
      public Size Resolution { get; set; }
      public string FileName { get; set; }

      /// <summary>
      /// CAMERA_PICTURE のファイルを新しいファイルにコピーし、そのパスを FileName に設定します。
      /// ファイルが無いときは Cancel を返します。
      /// </summary>
      public DialogResult ShowDialog()
      {
         string picture = Environment.GetEnvironmentVariable("CAMERA_PICTURE");
         if (string.IsNullOrEmpty(picture) || !File.Exists(picture))
         {
            return DialogResult.Cancel;
         }
         string dir = Path.GetDirectoryName(Path.GetFullPath(picture));
         for (int i = 1; ; i++)
         {
            FileName = Path.Combine(dir, "CAMERA" + i.ToString("000") + Path.GetExtension(picture));
            if (!File.Exists(FileName))
            {
               break;
            }
         }
         File.Copy(picture, FileName);
         return DialogResult.OK;
      }
   }
}

/*
 * Wraps WPF file dialogs and System.IO calls in static helpers for picking, reading, writing and
 * inspecting files. It also adds two WriteableBitmap extensions: one copies a pixel buffer into a
 * bitmap on the UI thread, the other writes a bitmap out as a PNG. Each helper stands alone and no
 * state is kept between calls.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SP48
{
    public static class WriteableBitmapExtensions
    {
        /// <summary>
        /// The copy is queued on the application dispatcher and this returns at once, so the bitmap
        /// changes later on its owning UI thread. The lambda holds the array itself, so changes the
        /// caller makes before it runs are what get written. The stride passed is PixelWidth, so
        /// pixelData must hold one byte per pixel for the whole bitmap.
        /// </summary>
        public static void UpdateBitmap(this WriteableBitmap bmp, byte[] pixelData)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                bmp.WritePixels(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight), pixelData, bmp.PixelWidth, 0);
            });
        }

        public static void Save(this WriteableBitmap wbitmap, string filename)
        {
            // FileMode.Create replaces any existing file of that name.
            using (var filestream = new FileStream(filename, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbitmap));
                encoder.Save(filestream);
            }
        }
    }
    
    public class FileIO
    {
        // Open
        public static string OpenFile(string filter)
        {
            // The dialog's result is not looked at; the caller gets FileName, which is empty when
            // no file was picked.
            OpenFileDialog file = new OpenFileDialog
            {
                Filter = filter
            };
            file.ShowDialog();
            return file.FileName;
        }

        public static byte[] ReadBinaryFile(string file)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (FileStream filestream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long filesize = filestream.Length;
                byte[] filedata = new byte[filesize];
                // Fills the array one ReadByte call at a time up to Length, so the whole file is
                // held in memory.
                for (int i = 0; i < filesize; i++)
                {
                    filedata[i] = (byte)filestream.ReadByte();
                }

                return filedata;
            }
        }

        public static bool FileExist(string file)
        {
            return File.Exists(file);
        }

        public static void DeleteFile(string file)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// A missing file gives 0, the same as an empty one.
        /// </summary>
        public static long GetFileSize(string file)
        {
            if (File.Exists(file))
            {
                FileInfo info = new FileInfo(file);

                return info.Length;
            }

            return 0;
        }

        public static string ReadTextFile(string file)
        {
            return File.ReadAllText(file);
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static string GetFileNameExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string GetPath(string path)
        {
            return Path.GetDirectoryName(path);
        }

        // Save
        public static string SaveFileSelect(string filter)
        {
            SaveFileDialog file = new SaveFileDialog
            {
                Filter = filter
            };
            file.ShowDialog();
            return file.FileName;
        }

        public static void Savefile(string file, byte[] filedata)
        {
            using (FileStream filestream = new FileStream(file, FileMode.Create))
            {
                long length = filedata.Length;
                for (int i = 0; i < length; i++)
                {
                    filestream.WriteByte(filedata[i]);
                }
            }
        }

        public static void Savefile(string file, string[] filedata)
        {
            File.WriteAllLines(file, filedata);
        }

        /// <summary>
        /// Only the first length entries are appended; a length larger than the array makes
        /// Array.Copy throw.
        /// </summary>
        public static void Appendfile(string file, string[] filedata, int length)
        {
            string[] newfiledata = new string[length];
            System.Array.Copy(filedata, newfiledata, length);
            File.AppendAllLines(file, newfiledata);
        }
    }
}

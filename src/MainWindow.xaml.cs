/*
 * Converts dropped or command-line files by extension: PDFs are rendered page by page to PNG files
 * next to the source, and images and text files are printed to a one-page A4 PDF through the Print
 * to PDF printer. PDFStartAsync sends each file to its converter in order, one batch at a time,
 * and awaits each PDF before the next file. The PDF path shares its state through the MyPdf fields
 * and MyDpi: PDFtoIMGAsync sets them, SavePng and SavePng_Sub read them, and SavePng clears the
 * document when it finishes. The resolution and font controls are read when each file is
 * converted, not when it is dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using System.IO;
using System.Drawing.Printing;
using System.Drawing;
using System.Drawing.Text;

namespace nsPdfSW
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded by PDFtoIMGAsync and read by SavePng_Sub for each page. SavePng sets it back to
        /// null after all pages are written.
        /// </summary>
        Windows.Data.Pdf.PdfDocument MyPdfDocument;
        string MyPdfDirectory;
        string MyPdfName;
        /// <summary>
        /// Target DPI for PNG output, where 96 means 100%. It is read once per PDF, so every page
        /// of one file uses the same scale.
        /// </summary>
        double MyDpi;
        /// <summary>
        /// Lets one batch run at a time, so files dropped while a PDF is still converting wait
        /// instead of overwriting the MyPdf fields and MyDpi.
        /// </summary>
        System.Threading.SemaphoreSlim MyBatchLock = new System.Threading.SemaphoreSlim(1, 1);

        // ==============================起動時
        public MainWindow()
        {
            InitializeComponent();

            // The StackPanel has no height set yet, so it does not equal gd1.Height. This first
            // call therefore collapses the window to the drop bar and shows ▲.
            sp1_View();

            InstalledFontCollection insFonts = new InstalledFontCollection();

            foreach (FontFamily ff in insFonts.Families)
            {
                this.cb_FontFam.Items.Add(ff.Name);
            }
            // Puts the combo box's own WPF font family name into its text. TXTtoPDF later reads
            // SelectedItem, not this text.
            cb_FontFam.Text = cb_FontFam.FontFamily.ToString();

            cb_FontSize.Items.Add("Auto");
            // The sizes 8 to 72 fill indices 1 to 65, one after "Auto" at index 0. TXTtoPDF relies
            // on this, so a size equals its index plus 7.
            for (int i = 8; i < 73; i++)
            {
                this.cb_FontSize.Items.Add(i.ToString());
            }
            cb_FontSize.SelectedIndex = 0;

            string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A marker file next to the executable picks the starting resolution, checked in this
            // order. Only the first one found counts, and if there is none the 100% button set in
            // XAML stays checked.
            if (System.IO.File.Exists(BaseDir + "100.txt"))
            {
                rb_DPI1.IsChecked = true;
            }
            else if (System.IO.File.Exists(BaseDir + "150.txt"))
            {
                rb_DPI2.IsChecked = true;
            }
            else if (System.IO.File.Exists(BaseDir + "200.txt"))
            {
                rb_DPI3.IsChecked = true;
            }
            else if (System.IO.File.Exists(BaseDir + "300.txt"))
            {
                rb_DPI4.IsChecked = true;
            }

            // Not awaited. It runs from the constructor and, when started with arguments, converts
            // them and shuts the application down.
            cmdsStartAsync();

            this.AllowDrop = true;
        }
        // ==============================起動時　終了

        // ファイルドロップ ================================
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }//Window_DragEnter 終

        /// <summary>
        /// Files are converted one after another. The completion message appears only when more
        /// than one file was handed to a converter.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            string[] sFiles = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            int MyCount = await PDFStartAsync(sFiles);
            if (MyCount > 1)
            {
                MessageBox.Show(this, "完了！");
            }
        }//Window_Drop 終

        // ================================ ファイルドロップ


        private async void cmdsStartAsync()
        {
            // Index 0 is the executable's own path. It goes to PDFStartAsync with the rest, and
            // its extension matches no converter, so it is skipped.
            string[] sCmds = Environment.GetCommandLineArgs();

            if (sCmds.Length >= 2)
            {
                mainW.WindowState = WindowState.Minimized;

                await PDFStartAsync(sCmds);

                Application.Current.Shutdown();
            }
        }

        // ==============================処理開始　//
        private async Task<int> PDFStartAsync(string[] Files)
        {
            // Counts files handed to a converter, not successful conversions. PDF errors are
            // caught and shown inside PDFtoIMGAsync, image and text errors below, and all count.
            int MyCount = 0;

            if (Files is null || Files.Length < 1)
            {
                return 0;
            }

            await MyBatchLock.WaitAsync();
            try
            {
                for (int i = 0; i < Files.Length; i++)
                {
                    // Matching is case-insensitive because the extension is lowercased. Files with
                    // any other extension are ignored silently.
                    string ext = Path.GetExtension(Files[i]).ToLower();
                    try
                    {
                        if (ext == ".pdf")
                        {
                            // Awaited before the next file because all PDF conversions share the
                            // MyPdf fields and MyDpi.
                            await PDFtoIMGAsync(Files[i]);
                            MyCount++;
                        }
                        else if (ext == ".jpg" || ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".jpeg")
                        {
                            IMGtoPDF(Files[i]);
                            MyCount++;
                        }
                        if (ext == ".txt")
                        {
                            TXTtoPDF(Files[i]);
                            MyCount++;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("error... \n \n" + e.ToString());
                        MyCount++;
                    }
                }
            }
            finally
            {
                MyBatchLock.Release();
            }

            return MyCount;
        }
        // ==============================処理開始　終了

        // ==============================PDF　→　IMG　//
        private async Task PDFtoIMGAsync(string FilePath)
        {
            if (FilePath.Substring(FilePath.Length - 4).ToLower() == ".pdf")
            {
                try
                {
                    Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(FilePath);

                    using (Windows.Storage.Streams.IRandomAccessStream stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
                    {
                        MyPdfDocument = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream);
                        // These two fields must be set before SavePng runs, because SavePng_Sub
                        // builds every output path from them.
                        MyPdfDirectory = Path.GetDirectoryName(FilePath);
                        MyPdfName = Path.GetFileNameWithoutExtension(FilePath);

                        if (MyPdfDocument != null)
                        {
                            // GetDPI reads the radio buttons on the UI thread. That is why the
                            // resolution comes from the buttons as they are when this file starts.
                            MyDpi = GetDPI();

                            using(Windows.Data.Pdf.PdfPage page = MyPdfDocument.GetPage(0))
                            {
                                Windows.Data.Pdf.PdfPageRenderOptions pageRenderOptions = new Windows.Data.Pdf.PdfPageRenderOptions();
                                double H = Math.Round(page.Size.Height * (MyDpi / 96.0), MidpointRounding.AwayFromZero);
                                pageRenderOptions.DestinationHeight = (uint)H;
                                double W = Math.Round(page.Size.Width *(MyDpi / 96.0), MidpointRounding.AwayFromZero);
                                pageRenderOptions.DestinationWidth = (uint)W;
                            }

                            await SavePng();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in opening or loading the PDF ends up here. The loop in
                    // PDFStartAsync then moves on to the next file.
                    MessageBox.Show("error... \n \n" + e.ToString());
                }
            }
        }
        // ==============================PDF　→　IMG　// 終

        // -------------------- DPI取得
        private double GetDPI()
        {
            // When no button other than 100% is checked, 96 stays. If several were checked, the
            // last test that matches would win.
            double DPI = 96;
            if (rb_DPI2.IsChecked == true)
            {
                DPI = 144;
            }
            if (rb_DPI3.IsChecked == true)
            {
                DPI = 192;
            }
            if (rb_DPI4.IsChecked == true)
            {
                DPI = 288;
            }

            return DPI;
        }

        private async Task SavePng()
        {
            if (MyPdfDocument is null)
            {
                return;
            }

            try
            {
                // Pages are rendered one at a time and awaited. An exception stops the remaining
                // pages, but the pages already written stay on disk.
                uint count = MyPdfDocument.PageCount;
                for (uint idx = 0; idx < count; idx++)
                {
                    await SavePng_Sub(idx);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("error... \n " + e.Message + " \n " + e.ToString());
            }

            // Cleared even after an error, so the next call on this document returns at once until
            // PDFtoIMGAsync loads another one.
            MyPdfDocument = null;
        }//SavePng ends

        private async Task SavePng_Sub(uint pageIndex)
        {
            System.Windows.Media.Imaging.PngBitmapEncoder pbe = new System.Windows.Media.Imaging.PngBitmapEncoder();
            using (Windows.Data.Pdf.PdfPage page = MyPdfDocument.GetPage(pageIndex))
            {
                try
                {
                    Windows.Data.Pdf.PdfPageRenderOptions pageRenderOptions = new Windows.Data.Pdf.PdfPageRenderOptions();
                    // Turns the page height into pixels by scaling it from 96-per-inch units to
                    // MyDpi. For example, a height of 842 at 144 DPI gives 1263.
                    double H = Math.Round(page.Size.Height * (MyDpi / 96.0), MidpointRounding.AwayFromZero);
                    pageRenderOptions.DestinationHeight = (uint)H;

                    using (Windows.Storage.Streams.InMemoryRandomAccessStream ms = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        await page.RenderToStreamAsync(ms, pageRenderOptions);
                        // The rendered page is decoded as a WPF frame from the in-memory stream so
                        // that PngBitmapEncoder can write it out.
                        pbe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ms.AsStream()));

                        string sPng = "";
                        if (MyDpi != 96)
                        {
                            // Puts the percentage in the name, for example 144 / 96 × 100 = 150,
                            // which gives "_(150)". At 96 DPI no suffix is added.
                            sPng = "_(" + (MyDpi / 96.0 * 100.0).ToString("000") + ")";
                        }
                        if (MyPdfDocument.PageCount == 1)
                        {
                            sPng += ".png";
                        }
                        else
                        {
                            // The page number is 1-based and padded to two digits. For example,
                            // the first page of a two-page file at 200% becomes
                            // "name_(200)_P01.png".
                            sPng += ("_P" + (pageIndex + 1).ToString("00") + ".png");
                        }

                        // FileMode.Create replaces an existing PNG that has the same name.
                        using (Stream stream = new FileStream(Path.Combine(MyPdfDirectory, MyPdfName) + sPng, FileMode.Create, FileAccess.Write))
                        {
                            pbe.Save(stream);
                        }
                    }//using 終
                }
                finally
                {
                    pbe = null;
                }
            }
        }//SavePng_Sub ends



        // ==============================IMG　→　PDF　//
        private void IMGtoPDF(string FilePath)
        {
            using var bitmap = new Bitmap(FilePath);
            string outputDirectory = Directory.GetParent(FilePath).FullName;
            // Output goes into the image's own folder as the same name with .pdf. An image and a
            // text file with the same base name therefore write to the same PDF path.
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(FilePath) ?? "";

            // PrintToFile with PrintFileName makes the PDF printer write straight to that path.
            // Landscape follows the image's shape.
            using var pd = new PrintDocument
            {
                PrinterSettings = new PrinterSettings
                {
                    PrinterName = "Microsoft Print to PDF",
                    MaximumPage = 1,
                    ToPage = 1,
                    DefaultPageSettings =
                    {
                        Landscape = bitmap.Width > bitmap.Height
                    },
                    PrintToFile = true,
                    PrintFileName = Path.Combine(outputDirectory, fileNameWithoutExtension + ".pdf")

                }
            };

            // StandardPrintController prints without showing the progress dialog of the default
            // controller.
            pd.PrintController = new StandardPrintController();
            // First throws if the printer lists no A4 size, and nothing in this method catches
            // that.
            pd.DefaultPageSettings.PaperSize = pd.PrinterSettings.PaperSizes.OfType<PaperSize>().First(x => x.Kind == PaperKind.A4);

            float ResW = bitmap.Width;
            float ResH = bitmap.Height;
            float PosL;
            float PosT;

            // In landscape the paper's Height is the long, horizontal side. Pixels count as page
            // units, so a small image keeps its size and is only centred. Example: a 2000×1000
            // image on a 1169×827 A4 page is capped to a width of 1169 and a height of 584.5. It
            // is then placed at left 0 and top (827 − 584.5) / 2 = 121.25.
            if (bitmap.Width > bitmap.Height)
            {
                if (ResW > pd.DefaultPageSettings.PaperSize.Height)
                {
                    ResW = pd.DefaultPageSettings.PaperSize.Height;
                    ResH = (float)bitmap.Height / bitmap.Width * ResW;
                }

                // A second cap keeps the image within the short side when the height is still too
                // tall, whether or not the first cap ran.
                if (ResH > pd.DefaultPageSettings.PaperSize.Width)
                {
                    ResH = pd.DefaultPageSettings.PaperSize.Width;
                    ResW = (float)bitmap.Width / bitmap.Height * ResH;
                }

                PosL = (pd.DefaultPageSettings.PaperSize.Height - ResW) / 2;
                PosT = (pd.DefaultPageSettings.PaperSize.Width - ResH) / 2;
            }
            else
            {
                // Portrait is the same fit with the sides swapped: the height is capped first,
                // then the width.
                if (ResH > pd.DefaultPageSettings.PaperSize.Height)
                {
                    ResH = pd.DefaultPageSettings.PaperSize.Height;
                    ResW = (float)bitmap.Width / bitmap.Height * ResH;
                }

                if (ResW > pd.DefaultPageSettings.PaperSize.Width)
                {
                    ResW = pd.DefaultPageSettings.PaperSize.Width;
                    ResH = (float)bitmap.Height / bitmap.Width * ResW;
                }
                PosL = (pd.DefaultPageSettings.PaperSize.Width - ResW) / 2;
                PosT = (pd.DefaultPageSettings.PaperSize.Height - ResH) / 2;
            }

            // With zero margins, PosL and PosT are measured from the paper's edge.
            pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

            // The lambda captures bitmap, so the bitmap must stay alive until Print returns. It is
            // disposed only after that.
            pd.PrintPage += (s, e) =>
            {
                e.Graphics.DrawImage(bitmap, PosL, PosT, ResW, ResH);
                e.HasMorePages = false;
            };

            pd.Print();

            bitmap.Dispose();
            pd.Dispose();
        }
        // ==============================IMG　→　PDF　// 終

        // ==============================TXT　→　PDF　//
        private void TXTtoPDF(string FilePath)
        {
            string content = File.ReadAllText(FilePath);
            string outputDirectory = Directory.GetParent(FilePath).FullName;
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(FilePath) ?? "";

            using var pd = new PrintDocument
            {
                PrinterSettings = new PrinterSettings
                {
                    PrinterName = "Microsoft Print to PDF",
                    MaximumPage = 1,
                    ToPage = 1,
                    DefaultPageSettings =
                    {
                        Landscape = false
                    },
                    PrintToFile = true,
                    PrintFileName = Path.Combine(outputDirectory, fileNameWithoutExtension + ".pdf")

                }
            };
            pd.PrintController = new StandardPrintController();
            pd.DefaultPageSettings.PaperSize = pd.PrinterSettings.PaperSizes.OfType<PaperSize>().First(x => x.Kind == PaperKind.A4);

            pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

            pd.PrintPage += (s, e) =>
            {
                // The "Auto" entry starts at 100 points and is only shrunk below. A chosen entry
                // maps from its index, so index 5 ("12") gives 12 points.
                float FontSize = 100;
                if (cb_FontSize.SelectedIndex > 0)
                {
                    FontSize = cb_FontSize.SelectedIndex + 7;
                }
                Font font = new Font(cb_FontFam.SelectedItem.ToString(), FontSize);

                using StringFormat format = new StringFormat();

                if (cb_FontSize.SelectedIndex == 0)
                {
                    SizeF StrSize = e.Graphics.MeasureString(content, font);
                    // Leaves 30 units on each side, which matches the drawing offset of 30. On an
                    // 827×1169 A4 page this gives 767 × 1109.
                    int MaxWidth = pd.DefaultPageSettings.PaperSize.Width - 60;
                    int MaxHeight = pd.DefaultPageSettings.PaperSize.Height - 60;

                    if (StrSize.Width > MaxWidth)
                    {
                        // Shrinks the font in proportion to the overflow. For example, text 1534
                        // wide at 100 points becomes 100 × 767 / 1534 = 50 points. The text is
                        // measured again, and the height check can shrink it further.
                        FontSize = FontSize * MaxWidth / StrSize.Width;
                        font.Dispose();
                        font = new Font(cb_FontFam.SelectedItem.ToString(), FontSize);
                        StrSize = e.Graphics.MeasureString(content, font);
                    }
                    if (StrSize.Height > MaxHeight)
                    {
                        FontSize = FontSize * MaxHeight / StrSize.Height;
                        font.Dispose();
                        font = new Font(cb_FontFam.SelectedItem.ToString(), FontSize);
                    }
                }

                // Everything is drawn on one page at (30, 30). MeasureString and DrawString get no
                // width, so lines break only where the text has line breaks.
                e.Graphics.DrawString(content, font, System.Drawing.Brushes.Black, 30, 30, format);

                // Only the file name is searched, not the folder path.
                string FileName = Path.GetFileName(FilePath);
                if (FileName.IndexOf("領収") > -1 || FileName.IndexOf("請求") > -1)
                {
                    // The stamp image must sit beside the executable. If it is missing, the PDF is
                    // produced without a stamp.
                    string StampFilePath = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\判子.png";
                    if (File.Exists(StampFilePath))
                    {
                        using var StampBitmap = new Bitmap(StampFilePath);
                        SizeF StrSize = e.Graphics.MeasureString(content, font);
                        // Places the stamp so that its right and bottom edges meet the measured
                        // text block's width and height, counted from the page origin.
                        e.Graphics.DrawImage(StampBitmap, StrSize.Width - StampBitmap.Width, StrSize.Height - StampBitmap.Height, StampBitmap.Width, StampBitmap.Height);
                    }
                }

                font.Dispose();
                e.HasMorePages = false;
            };

            pd.Print();
            pd.Dispose();
        }
        // ==============================TXT　→　PDF　// 終


        // sp1　============================== 
        private void bu1_Click(object sender, RoutedEventArgs e)
        {
            sp1_View();
        }

        private void sp1_View()
        {
            // Toggles between two heights. The collapsed height equals the drop bar's height. The
            // expanded height is 60 + 60 + 80 + 20 = 220, the sum of the three fixed-height rows
            // plus 20.
            if (sp1.Height == gd1.Height)
            {
                sp1.Height = gd1.Height + gb1.Height + gb2.Height + 20;
                bu1.Content = "▼";
            }
            else
            {
                sp1.Height = gd1.Height;
                bu1.Content = "▲";
            }
        }
    }
}

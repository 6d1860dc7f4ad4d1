using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DragEventArgs = System.Windows.DragEventArgs;
using System.Windows.Markup;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;

namespace nsPdfSW
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {

        private PdfDocument MyPdfDocument;
        private string MyPdfDirectory;
        private string MyPdfName;
        private double MyDpi;

        internal MainWindow mainW;
        internal StackPanel sp1;
        internal Grid gd1;
        internal Button bu1;
        internal GroupBox gb1;
        internal RadioButton rb_DPI1;
        internal RadioButton rb_DPI2;
        internal RadioButton rb_DPI3;
        internal RadioButton rb_DPI4;
        internal GroupBox gb2;
        internal Grid cdFontFam;
        internal ComboBox cb_FontFam;
        internal ComboBox cb_FontSize;
        private bool _contentLoaded;

        public MainWindow()
        {
            InitializeComponent();

            sp1_View();

            //フォント一覧の取得
            System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection();

            foreach (System.Drawing.FontFamily ff in ifc.Families)
                cb_FontFam.Items.Add(ff.Name);

            //初期値を設定　起動時に表示するフォント名を指定
            cb_FontFam.Text = cb_FontFam.FontFamily.ToString();

            //リストに項目を追加
            cb_FontSize.Items.Add("Auto");
            for (int i = 8; i < 73; i++)
                cb_FontSize.Items.Add(i.ToString());

            //先頭のアイテムを選択する　SelectedIndex = 0の場合省略可
            cb_FontSize.SelectedIndex = 0;

            //ドラッグを受け付ける
            this.AllowDrop = true;
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            //ドラッグされたデータのフォーマットを調べる
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                //ドラッグされたデータが、ファイルドロップ形式であればコピー
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                //それ以外ならキャンセル
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {

            //ドロップされたファイルを配列に取得
            string[] FilePaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop, false);

            for (int i = 0; i < FilePaths.Length; i++)
            {
                string FileType = FilePaths[i].Substring(FilePaths[i].Length - 4).ToLower();

                if (FileType == ".pdf")
                {
                    await PDFtoIMGAsync(FilePaths[i]);
                }
                else if (FileType == ".jpg" || FileType == ".png" || FileType == ".bmp" || FileType == ".gif")
                {
                    IMGtoPDF(FilePaths[i]);
                }
                else if (FileType == ".txt")
                {
                    TXTtoPDF(FilePaths[i]);
                }

                if (i != 0 && i == FilePaths.Length - 1)
                {
                    System.Windows.MessageBox.Show(this, "完了！");
                }
            }
        }

        private async Task PDFtoIMGAsync(string FilePath)
        {
            if(FilePath.Substring(FilePath.Length - 4).ToLower() != ".pdf")
                return;

            StorageFile file = await StorageFile.GetFileFromPathAsync(FilePath);

            try
            {

                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
                {
                    MyPdfDocument = await PdfDocument.LoadFromStreamAsync(stream);

                    MyPdfDirectory = System.IO.Path.GetDirectoryName(FilePath);
                    MyPdfName = System.IO.Path.GetFileNameWithoutExtension(FilePath);

                    if (MyPdfDocument == null)
                        return;

                    //１枚ずつ保存
                    MyDpi = GetDPI();

                    await SavePng();
                }
            }

            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("error... \n \n " + ex.ToString());
            }
        }

        private double GetDPI()
        {
            double dpi = 96;

            if (rb_DPI2.IsChecked == true)
                dpi = 144;

            if (rb_DPI3.IsChecked == true)
                dpi = 192;

            if (rb_DPI4.IsChecked == true)
                dpi = 288;

            return dpi;
        }

        private async Task SavePng()
        {
            if (MyPdfDocument == null)
            {
                return;
            }
            try
            {

                uint intCnt = MyPdfDocument.PageCount;
                if (intCnt > 10)
                {
                    intCnt = 10;
                }

                for (int i = 0; i < intCnt; i++)
                {
                    await SavePng_Sub(i);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("error... \n " + ex.Message + " \n " + ex.ToString());
            }
        }

        private async Task SavePng_Sub(int pageIndex)
        {
            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();

            //１ページ分を取得
            using (PdfPage pdfPage = MyPdfDocument.GetPage((uint)pageIndex))
            {
                PdfPageRenderOptions options = new PdfPageRenderOptions();
                options.DestinationHeight = (uint)Math.Round(pdfPage.Size.Height * (MyDpi / 96), MidpointRounding.AwayFromZero);

                using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
                {
                    await pdfPage.RenderToStreamAsync(stream, options);
                    pngEncoder.Frames.Add(BitmapFrame.Create(System.IO.WindowsRuntimeStreamExtensions.AsStream(stream)));

                    //ファイルに保存
                    var suffix = "";
                    if (MyDpi != 96)
                    {
                        suffix = "_(" + (MyDpi / 96 * 100).ToString("000") + ")";
                    }
                    if (MyPdfDocument.PageCount == 1)
                    {
                        suffix += ".png";
                    }
                    else
                    {
                        suffix += "_P" + (pageIndex + 1).ToString("00") + ".png";
                    }

                    using (var FStream = new FileStream(System.IO.Path.Combine(MyPdfDirectory, MyPdfName) + suffix, FileMode.Create, FileAccess.Write))
                    {
                        pngEncoder.Save(FStream);
                    }
                }
            }
        }

        private void IMGtoPDF(string FilePath)
        {
            Bitmap bitmap = new Bitmap(FilePath);
            string saveDir = Directory.GetParent(FilePath).FullName;
            string pdfName = Path.GetFileNameWithoutExtension(FilePath) ?? "";

            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings = new PrinterSettings
            {
                PrinterName = "Microsoft Print to PDF",
                MaximumPage = 1,
                ToPage = 1,
                DefaultPageSettings = { Landscape = bitmap.Width > bitmap.Height },
                PrintToFile = true,
                PrintFileName = Path.Combine(saveDir, pdfName + ".pdf")
            };
            pd.PrintController = new StandardPrintController();

            pd.DefaultPageSettings.PaperSize = pd.PrinterSettings.PaperSizes.OfType<PaperSize>().First(size => size.Kind == PaperKind.A4 );

            float x = bitmap.Width;
            float y = bitmap.Height;

            if (bitmap.Width > bitmap.Height)
            {
                if (x > pd.DefaultPageSettings.PaperSize.Height)
                {
                    x = (float)(pd.DefaultPageSettings.PaperSize.Height * 100) / 100;
                    y = (float)bitmap.Height / (float)bitmap.Width * x;

                    if (y > pd.DefaultPageSettings.PaperSize.Width)
                    {
                        y = (float)(pd.DefaultPageSettings.PaperSize.Width * 100) / 100;
                        x = (float)bitmap.Width / (float)bitmap.Height * y;
                    }
                }

                float Left = ((float)pd.DefaultPageSettings.PaperSize.Height - x) / 2;
                float Top = ((float)pd.DefaultPageSettings.PaperSize.Width - y) / 2;

                pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                pd.PrintPage += (object s, PrintPageEventArgs e) => {

                    e.Graphics.DrawImage(bitmap, Left, Top, x, y);
                    e.HasMorePages = false;
                };
            }
            else
            {
                if (y > pd.DefaultPageSettings.PaperSize.Height)
                {
                    y = (float)(pd.DefaultPageSettings.PaperSize.Height * 100) / 100;
                    x = (float)bitmap.Width / (float)bitmap.Height * y;


                    if (x > pd.DefaultPageSettings.PaperSize.Width)
                    {
                        x = (float)(pd.DefaultPageSettings.PaperSize.Width * 100) / 100;
                        y = (float)bitmap.Height / (float)bitmap.Width * x;
                    }
                }

                float Left = ((float)pd.DefaultPageSettings.PaperSize.Width - x) / 2;
                float Top = ((float)pd.DefaultPageSettings.PaperSize.Height - y) / 2;

                pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                pd.PrintPage += (object s, PrintPageEventArgs e) => {

                    e.Graphics.DrawImage(bitmap, Left, Top, x, y);
                    e.HasMorePages = false;
                };
            }

            pd.Print();

            bitmap.Dispose();
            pd.Dispose();
        }

        private void TXTtoPDF(string FilePath)
        {
            string content = System.IO.File.ReadAllText(FilePath);
            string saveDir = Directory.GetParent(FilePath).FullName;
            string pdfName = Path.GetFileNameWithoutExtension(FilePath) ?? "";

            System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
            pd.PrinterSettings = new System.Drawing.Printing.PrinterSettings
            {
                PrinterName = "Microsoft Print to PDF",
                MaximumPage = 1,
                ToPage = 1,
                DefaultPageSettings = { Landscape = false },
                PrintToFile = true,
                PrintFileName = Path.Combine(saveDir, pdfName + ".pdf")
            };

            pd.PrintController = new StandardPrintController();

            pd.DefaultPageSettings.PaperSize = pd.PrinterSettings.PaperSizes.OfType<PaperSize>().First(x => x.Kind == PaperKind.A4);
            pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

            pd.PrintPage += (object s, PrintPageEventArgs e) => {

                float fontSize = 100f;          //auto

                if (cb_FontSize.SelectedIndex > 0)
                    fontSize = cb_FontSize.SelectedIndex + 7;

                System.Drawing.Font pFont = new Font(cb_FontFam.SelectedItem.ToString(), fontSize);
                System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat();
                

                if (cb_FontSize.SelectedIndex == 0)
                {
                    SizeF sizef = e.Graphics.MeasureString(content, pFont);
                    int w = pd.DefaultPageSettings.PaperSize.Width - 60;
                    int h = pd.DefaultPageSettings.PaperSize.Height - 60;

                    if (sizef.Width > w)
                    {
                        fontSize = fontSize * w / sizef.Width;
                        pFont = new Font(cb_FontFam.SelectedItem.ToString(), fontSize);
                        sizef = e.Graphics.MeasureString(content, pFont);
                    }

                    if (sizef.Height > h)
                    {
                        fontSize = fontSize * h / sizef.Height;
                        pFont = new Font(cb_FontFam.SelectedItem.ToString(), fontSize);
                    }
                }

                e.Graphics.DrawString(content, pFont, Brushes.Black, 30, 30, stringFormat);

                //ファイル名に領収や請求ある場合は、判子を右下に付与する
                var suffix = FilePath.Substring(FilePath.LastIndexOf("\\"));

                if (suffix.IndexOf("領収") > -1 || suffix.IndexOf("請求") > -1)
                {
                    var info = System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\判子.png";

                    if (File.Exists(info))
                    {
                        System.Drawing.Bitmap hanko = new System.Drawing.Bitmap(info);

                        SizeF sizef = e.Graphics.MeasureString(content, pFont);
                        e.Graphics.DrawImage(hanko, sizef.Width - hanko.Width, sizef.Height - hanko.Height, hanko.Width, hanko.Height);

                    }
                }

                e.HasMorePages = false;
            };

            pd.Print();
            pd.Dispose();

        }

        private void bu1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            sp1_View();
        }

        private void sp1_View()
        {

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


        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/nsPdfSW;component/mainwindow.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.mainW = ((MainWindow)(target));
                    this.mainW.DragEnter += this.Window_DragEnter;
                    this.mainW.Drop += this.Window_Drop;
                    return;
                case 2:
                    this.sp1 = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 3:
                    this.gd1 = ((System.Windows.Controls.Grid)(target));
                    return;
                case 4:
                    this.bu1 = ((System.Windows.Controls.Button)(target));
                    this.bu1.Click += this.bu1_Click;
                    return;
                case 5:
                    this.gb1 = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 6:
                    this.rb_DPI1 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 7:
                    this.rb_DPI2 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 8:
                    this.rb_DPI3 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 9:
                    this.rb_DPI4 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 10:
                    this.gb2 = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 11:
                    this.cdFontFam = ((System.Windows.Controls.Grid)(target));
                    return;
                case 12:
                    this.cb_FontFam = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 13:
                    this.cb_FontSize = ((System.Windows.Controls.ComboBox)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}

/*
 * Finds and reads matrix codes in a single-channel image and publishes the results to the pipeline
 * and the image view. Execute takes the image from DataIn[0] and checks it. DM_EXE then allocates
 * a native detector handle, loads the tunable properties into it through SetDMparam, runs
 * detection and returns the indexes of decoded and undecoded codes. MakeDMoverlay queries each
 * index for its center, corners and text, and draws marks in OverlayOut and a summary label in
 * OverlayOutSummaryDM. The texts go to DataOut[1] and a CFviDMResult wrapping the handle goes to
 * DataOut[0]. Every timed library call passes through CheckError, which appends a FunctionLog
 * entry and shows a message box when the call returns a non-zero code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Xml.Serialization;
using fvalgcli;
using FVIL;
using FVIL.Data;
using FVIL.DM;
using FVIL.Forms;
using FVIL.GDI;
using FVIL.Parser;

namespace DMHelperPlugin
{
    /// <summary>
    /// Pipeline node that holds the detection settings, runs detection on its input image and keeps
    /// the overlays, decoded texts and call log from the latest run. The settings are the
    /// properties in the parameter categories.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DataMatrixHelper : ParserNodeUnit, IParserNodePropertyDialog, IParserNodeStatisticsCtrl
    {
        /// <summary>
        /// Root of the default intermediate-image folders, under the user's temp directory.
        /// CleanupIntermediateImages deletes only folders that lie inside this root.
        /// </summary>
        private static readonly string IntermediateRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DataMatrixHelperPlugin");
        /// <summary>
        /// Set by RaiseResultUpdated after each successful run so that the statistics control can
        /// read it. It is not serialized.
        /// </summary>
        [NonSerialized]
        public CFviDMResult LastResult;
        [NonSerialized]
        public Rectangle clippedAreaForStatisticsCtrl;
        /// <summary>
        /// Native call bound by export ordinal. DM_EXE uses it to tell the detector handle whether
        /// to write intermediate images and into which folder, before detection is run.
        /// </summary>
        [DllImport("fvalg_oss_mt.x64.3.1.0.dll", EntryPoint = "#10001")]
        public static extern int fnDM_set_process_info(IntPtr hdm, int save, string dir);
        /// <summary>
        /// Backing fields of the tunable properties. The initial values match the defaults that the
        /// property descriptions state, and the setters clamp each field into its range.
        /// </summary>
        private int slantallowance_value = 10;
        private int sizecellsmin_value = 8;
        private int sizecellsmax_value = 64;
        private int widthcellmin_value = 4;
        private int widthcellmax_value = 15;
        private int minvar_value = 1000;

        /// <summary>
        /// No initializer, so the cell color starts at the enum's zero value.
        /// </summary>
        private f_dm_color_type dmcolortype;
        private f_dm_symbol_type dmsymboltype = f_dm_symbol_type.F_DM_SYMBOL_SQUARE;
        private int timeout_value = 0;
        /// <summary>
        /// Each new instance gets its own unique folder path at construction. Nothing is created on
        /// disk until saving is switched ON and Execute runs.
        /// </summary>
        private string intermediateimagesavepath_value = CreateDefaultIntermediateImageSavePath();
        /// <summary>
        /// Search pattern for intermediate images. DeleteIntermediateImageFiles checks the prefix
        /// and extension again for each match.
        /// </summary>
        private const string IntermediateImageFilePattern = "n*.bmp";
        private SaveintermediateStatus saveintermediate_value = SaveintermediateStatus.OFF;

        /// <summary>
        /// One entry per decoded code from the latest run, in full-image coordinates. MakeDMoverlay
        /// clears it and ConvertResultIntoOverlay_Decoded fills it.
        /// </summary>
        public List<dmResultToDialog> dmResultListToDialog = new List<dmResultToDialog>();
        /// <summary>
        /// Timing and return code of each library call made during the latest run. Execute clears
        /// it at the start of every run.
        /// </summary>
        public List<FunctionLog> functionLogList = new List<FunctionLog>();

        /// <summary>
        /// Lets the property grid offer only the listed cell counts for the symbol-size properties.
        /// Because the values are exclusive, the grid does not accept a typed value that is not in
        /// the list.
        /// </summary>
        public class NumberOfECC200CellsConverter : Int32Converter
        {
            private readonly int[] values = new int[]
              {8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 36, 40, 44, 48, 52, 64, 72, 80, 88, 96, 104, 120, 132, 144};

            public override bool GetStandardValuesSupported(
              System.ComponentModel.ITypeDescriptorContext context) { return true; }

            public override bool GetStandardValuesExclusive(
              System.ComponentModel.ITypeDescriptorContext context) { return true; }

            public override StandardValuesCollection GetStandardValues(
              System.ComponentModel.ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(values);
            }
        }
        /// <summary>
        /// Modal folder picker for the save-path property. One dialog is created lazily for each
        /// editor instance and reused on later edits.
        /// </summary>
        public class MyFolderNameEditor : UITypeEditor
        {
            private FolderBrowserDialog folderBrowser;
            public MyFolderNameEditor() { }

            public override object EditValue(
              System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                if (folderBrowser == null)
                {
                    folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
                    this.InitializeDialog(folderBrowser);
                }

                // Preselects the current path when the value is a string, so the dialog opens at
                // the folder already configured.
                if (value is string)
                {
                    folderBrowser.SelectedPath = value.ToString();
                }

                // Returns the chosen folder on OK. On cancel it returns the incoming value
                // unchanged, so the property keeps its old path.
                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    return folderBrowser.SelectedPath;
                }
                return value;
            }

            public override UITypeEditorEditStyle GetEditStyle(
               System.ComponentModel.ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            protected virtual void InitializeDialog(FolderBrowserDialog
            browserDialog)
            {
                browserDialog.Description = "";

            }
        }

        public enum SaveintermediateStatus { OFF, ON };
        /// <summary>
        /// Row data for the result dialog. The center is in full-image coordinates and the cell
        /// size is as the library reported it.
        /// </summary>
        public class dmResultToDialog
        {
            public double center_x { get; set; }
            public double center_y { get; set; }
            public double CellWidth { get; set; }
            public double CellHeight { get; set; }
            public string Code { get; set; }
        }
        /// <summary>
        /// One record per library call: the return code (0 means success), the function name and
        /// the elapsed time measured by CFviTimeCounter.
        /// </summary>
        public class FunctionLog
        {
            public int errorCode { get; set; }
            public string functionName { get; set; }
            public double processTime { get; set; }
            public FunctionLog(int errorCode, string functionName, double processTime)
            {
                this.errorCode = errorCode;
                this.functionName = functionName;
                this.processTime = processTime;
            }
        }


        /// <summary>
        /// Holds only the summary label. Draw adds it with scaling turned off, so it keeps a fixed
        /// on-screen size, unlike OverlayOut.
        /// </summary>
        [Category("Visualization"), Browsable(false), XmlIgnore]
        [CFviDescription("P:FVIL.Parser.ParserNodeUnit.OverlayOut")]
        public virtual CFviOverlay OverlayOutSummaryDM { get; set; } = new FVIL.GDI.CFviDrawFigure(false, true, false, ScalingMode.Both);

        /// <summary>
        /// Raised after each successful Execute. The field is excluded from serialization so that
        /// subscribers are not written along with the node.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler ResultUpdated;
        /// <summary>
        /// Builds the statistics control and attaches it to this node and the given view, so that
        /// the control can react to ResultUpdated.
        /// </summary>
        System.Windows.Forms.UserControl IParserNodeStatisticsCtrl.Create(
            FVIL.Forms.CFviImageView view, params object[] options)
        {
            MyDMResultCtrl dmResultCtrl = new MyDMResultCtrl();
            dmResultCtrl.Attach(this, view);
            return dmResultCtrl;
        }
        /// <summary>
        /// Records the result, and the source image's window when an image is given, before
        /// notifying subscribers. Handlers therefore read LastResult and
        /// clippedAreaForStatisticsCtrl as already updated.
        /// </summary>
        protected void RaiseResultUpdated(CFviDMResult result, CFviImage src)
        {
            LastResult = result;
            if (src != null)
            {
                clippedAreaForStatisticsCtrl = src.Window;
            }
            // The handler is copied into a local first, so an unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            EventHandler handler = ResultUpdated;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        [Category("パラメータ"),
        Description("DMのファインダーパターンは基本的に直交しています。この値を変更することで、直交しないファインダーパターンにも対応することが可能です。ただし、向かい合う辺同士の平行関係は保たれていなければなりません。\r\n「範囲：1以上45以下 初期値：10」"),
        DisplayName("直交ずれ許容量[度]")]
        public virtual int SlantAllowance
        {
            get { return slantallowance_value; }
            set
            {
                // The value is stored first and then clamped into 1..45. For example, setting 60
                // stores 45 and setting 0 stores 1.
                slantallowance_value = value;
                if (value < 1)
                    slantallowance_value = 1;
                else if (value > 45)
                    slantallowance_value = 45;
            }
        }

        [Category("パラメータ"),
        Description("検出するデータマトリックスの最小セル数を設定します。\r\n「範囲：8以上[シンボルサイズ最大]以下 初期値：8」"),
        DisplayName("シンボルサイズ最小[個]")]
        [TypeConverter(typeof(NumberOfECC200CellsConverter))]
        public virtual int SizeCellsMin
        {
            get { return sizecellsmin_value; }
            set
            {
                // Only the upper bound is enforced here. The value is capped at SizeCellsMax, so
                // with a maximum of 64, setting 72 stores 64. To raise both bounds, set
                // SizeCellsMax first.
                sizecellsmin_value = value;
                if (value > SizeCellsMax) sizecellsmin_value = SizeCellsMax;
            }
        }

        [Category("パラメータ"),
        Description("検出するデータマトリックスの最大セル数を設定します。\r\n「範囲：[シンボルサイズ最小]以上144以下 初期値：64」"),
        DisplayName("シンボルサイズ最大[個]")]
        [TypeConverter(typeof(NumberOfECC200CellsConverter))]
        public virtual int SizeCellsMax
        {
            get { return sizecellsmax_value; }
            set
            {
                // Capped from below by SizeCellsMin. With a minimum of 32, setting 16 stores 32.
                // To lower both bounds, set SizeCellsMin first.
                sizecellsmax_value = value;
                if (value < SizeCellsMin) sizecellsmax_value = SizeCellsMin;
            }
        }


        [Category("パラメータ"),
        Description("検出するデータマトリックスの1セル当たり最小画素数を設定します。\r\n「範囲：3以上[セルサイズ最大]以下 初期値：4」"),
        DisplayName("セルサイズ最小[pixel]")]
        public virtual int WidthCellMin
        {
            get { return widthcellmin_value; }
            set
            {
                // Both checks test the incoming value. With a maximum of 15, setting 20 stores 15
                // and setting 2 stores 3.
                widthcellmin_value = value;
                if (value > WidthCellMax) widthcellmin_value = WidthCellMax;
                if (value < 3) widthcellmin_value = 3;
            }
        }
        [Category("パラメータ"),
        Description("検出するデータマトリックスの1セル当たり最大画素数を設定します。\r\n「範囲：[セルサイズ最小]以上48以下 初期値：15」"),
        DisplayName("セルサイズ最大[pixel]")]
        public virtual int WidthCellMax
        {
            get { return widthcellmax_value; }
            set
            {
                // Raised to WidthCellMin when the value is below it, and capped at 48. With a
                // minimum of 4, setting 2 stores 4 and setting 60 stores 48.
                widthcellmax_value = value;
                if (value < WidthCellMin)
                    widthcellmax_value = WidthCellMin;
                if (value > 48) widthcellmax_value = 48;
            }
        }
        /// <summary>
        /// Sets both cell-width bounds at once, so the order in which the properties are set does
        /// not matter. Min is clamped to 3..48 and max to min..48. For example, (2, 100) gives 3
        /// and 48, and (30, 10) gives 30 and 30.
        /// </summary>
        public void SetWidthCellRange(int min, int max)
        {
            min = Math.Max(3, Math.Min(min, 48));
            max = Math.Max(min, Math.Min(max, 48));
            widthcellmin_value = min;
            widthcellmax_value = max;
        }


        [Category("パラメータ"),
        Description("濃度分散下限しきい値　この値が低いほどDMを検出しやすくなります。一方、処理時間は増大します。\r\n「範囲：0以上 初期値：1000」"),
        DisplayName("濃度分散下限しきい値")]
        public virtual int MinVar
        {
            get { return minvar_value; }
            set
            {
                // Negative values become 0. Larger values are kept unchanged.
                minvar_value = value;
                if (value < 0)
                    minvar_value = 0;
            }
        }

        [Category("パラメータ"),
        Description("検出するデータマトリックスのセルの色を設定します。\r\n「範囲：F_DM_DARK_ON_LIGHT または F_DM_LIGHT_ON_DARK \r\n初期値：F_DM_DARK_ON_LIGHT」"),
        DisplayName("セルの色")]
        public virtual f_dm_color_type DMColorType
        {
            get { return dmcolortype; }
            set { dmcolortype = value; }
        }

        [Category("パラメータ"),
        Description("検出するデータマトリックスのシンボル種別を設定します。\r\n「範囲：F_DM_SYMBOL_SQUARE, F_DM_SYMBOL_RECTANGLE, F_DM_SYMBOL_ALL \r\n初期値：F_DM_SYMBOL_SQUARE」"),
        DisplayName("シンボル種別")]
        public virtual f_dm_symbol_type DMSymbolType
        {
            get { return dmsymboltype; }
            set { dmsymboltype = value; }
        }

        [Category("パラメータ"),
        Description("データマトリックスの認識を打ち切る制限時間を設定します。0を指定した場合はタイムアウトを行いません。\r\n「範囲：0以上 初期値：0」"),
        DisplayName("タイムアウト時間[ms]")]
        public virtual int DMTimeOut
        {
            get { return timeout_value; }
            set
            {
                // Negative values become 0. SetDMparam passes the value to the library as a
                // double.
                timeout_value = value;
                if (value < 0)
                    timeout_value = 0;
            }
        }


        /// <summary>
        /// Builds TEMP\DataMatrixHelperPlugin\ followed by a 32-hex-digit GUID with no hyphens and
        /// a trailing backslash, so each call yields a distinct folder under IntermediateRootPath.
        /// </summary>
        private static string CreateDefaultIntermediateImageSavePath()
        {
            return Path.Combine(IntermediateRootPath, Guid.NewGuid().ToString("N")) + "\\";
        }

        [Category("処理経過画像の保存について"),
Description("処理経過画像の保存先を選択できます。"),
DisplayName("保存先")]
        [System.ComponentModel.Editor(
             typeof(MyFolderNameEditor),
             typeof(UITypeEditor)), Browsable(false)]
        public string intermediateImageSavePath
        {
            get { return this.intermediateimagesavepath_value; }
            set
            {
                // A null or empty path is replaced with a new default folder rather than stored,
                // so the property never holds an empty path.
                if (string.IsNullOrEmpty(value))
                {
                    intermediateimagesavepath_value = CreateDefaultIntermediateImageSavePath();
                    return;
                }

                // The stored path always ends in a backslash. For example, "D:\out" is stored as
                // "D:\out\".
                if (value.EndsWith("\\"))
                {
                    this.intermediateimagesavepath_value = value;
                    return;
                }

                this.intermediateimagesavepath_value = value + "\\";
            }
        }

        [Category("処理経過画像の保存について"),
        Description("OFFのときは保存されません。ONのときは保存されます。"),
        DisplayName("処理経過画像の保存"), Browsable(false)]
        public SaveintermediateStatus Saveintermediate { get { return saveintermediate_value; } set { saveintermediate_value = value; } }


        public string showDMCountDec;
        public string showDMCountUndec;
        public CFviImage srcImage = null;
        CFviImageView View = new CFviImageView();
        public CFviGdiString summaryDM = new CFviGdiString();
        public DataMatrixHelper()
        {
            Name = "DMヘルパー";
            ImageKey = "";

            Setup();
        }

        /// <summary>
        /// Deserialization constructor. The summary overlay is emptied, or recreated when it is
        /// null, so that a restored node starts without figures from an earlier run.
        /// </summary>
        protected DataMatrixHelper(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (OverlayOutSummaryDM != null)
                OverlayOutSummaryDM.Figures.Clear();
            else
                OverlayOutSummaryDM = new FVIL.GDI.CFviDrawFigure(false, true, false, ScalingMode.Both);
        }

        //シリアライズされたクラスインスタンスのデータ入力に対応
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Writes each public property whose declaring type is exactly the runtime type.
            // Properties inherited from a base class are left to base.GetObjectData.
            System.Reflection.PropertyInfo[] pi = GetType().GetProperties();
            for (int i = 0; i < pi.Length; ++i)
            {
                if (GetType() == pi[i].DeclaringType)
                {
                    object v = pi[i].GetValue(this, null);
                    // A fresh empty figure is written in place of the live summary overlay, so its
                    // current figures are not persisted.
                    if (pi[i].Name == "OverlayOutSummaryDM")
                    {
                        v = new FVIL.GDI.CFviDrawFigure(false, true, false, ScalingMode.Both);
                    }
                    info.AddValue(pi[i].Name, v);
                }
            }
        }
        public override object CopyFrom(object src)
        {
            return base.CopyFrom(src);
        }
        public override void Setup()
        {
            base.Setup();
            // The port lists are only grown, never shrunk. Each slot is then replaced so that its
            // name and type are fixed: image in; result at index 0 and code list at index 1 out.
            if (DataIn.Count < 1) Resize(DataIn, 1);
            DataIn[0] = new ParserProperty("Image", null, typeof(CFviImage), false);
            if (DataOut.Count < 2) Resize(DataOut, 2);
            DataOut[1] = new FVIL.Parser.ParserProperty("コードリスト", null, typeof(List<string>), false);
            DataOut[0] = new FVIL.Parser.ParserProperty("Result", null, typeof(CFviDMResult), false);
            OverlayOut.Enable = true;
            OverlayOut.Scaling = true;
        }
        public override void Dispose()
        {
            base.Dispose();
        }
        /// <summary>
        /// Pipeline entry point. All the work is done in the private Execute.
        /// </summary>
        public override void Execute(object sender, EventArgs e)
        {
            Execute();
        }

        /// <summary>
        /// Returns null when the image is accepted, or otherwise a message for the first failing
        /// check. The library's own validity check runs before the type and channel test, so its
        /// code appears in the message when both would fail.
        /// </summary>
        public static string GetInputImageError(CFviImage image)
        {
            if (image == null)
            {
                return "入力画像がありません。";
            }

            int checkResult = CFviDM.CheckValidity(image);
            if (checkResult != 0)
            {
                return string.Format("入力画像がDM認識に対応していません。(CheckValidity={0}, ImageType={1}, Channel={2})", checkResult, image.ImageType, image.Channel);
            }

            if ((image.ImageType != ImageType.UC8 && image.ImageType != ImageType.BIN) || image.Channel != 1)
            {
                return string.Format("入力画像はUC8またはBINの1チャネル画像である必要があります。(ImageType={0}, Channel={1})", image.ImageType, image.Channel);
            }

            return null;
        }

        /// <summary>
        /// Shows the input error in a message box and returns. Library exceptions raised by the
        /// check propagate to the caller unchanged.
        /// </summary>
        private static void ValidateInputImage(CFviImage image)
        {
            try
            {
                string inputImageError = GetInputImageError(image);
                if (inputImageError != null)
                {
                    MessageBox.Show(inputImageError);
                    return;
                }
            }
            catch (CFviException)
            {
                throw;
            }
            catch (FvException)
            {
                throw;
            }
        }

        private void Execute()
        {
            // The handle starts at Zero so that the finally block disposes it only if DM_EXE
            // actually allocated one.
            FHANDLE hdm = FHANDLE.Zero;

            functionLogList.Clear();
            OverlayOut.Figures.Clear();
            OverlayOutSummaryDM.Figures.Clear();
            // Runs before the input is read. When saving is ON, the save folder is created or
            // emptied even if the image is then rejected, and a failure here propagates out of
            // Execute before any detection.
            if(Saveintermediate == SaveintermediateStatus.ON)
            {
                intermediateImageSavePath = MakeFolderToSaveIntermediateImages(this.intermediateImageSavePath);
            }
            try
            {
                // On a rejected image the method returns after the message box, and DataOut keeps
                // the values it already held.
                this.srcImage = DataIn[0].Data as CFviImage;
                string inputImageError = GetInputImageError(this.srcImage);
                if (inputImageError != null)
                {
                    MessageBox.Show(inputImageError);
                    return;
                }

                DateTime now = DateTime.Now;
                Console.WriteLine(now.ToString() + " DMHelper");
                // hdm is passed by reference, so a handle allocated inside DM_EXE is visible here
                // and can be disposed in finally if a later step throws.
                Tuple<List<int>, List<int>> Result_DecAndUndec = DM_EXE(this.srcImage, ref hdm);

                // The result object wraps the same handle that MakeDMoverlay queries next, so the
                // handle must stay alive through both. It is published only after the queries
                // succeed, as a failed run disposes the handle.
                CFviDMResult Result = new CFviDMResult(hdm, false);

                List<string> res = MakeDMoverlay(this.srcImage, hdm, Result_DecAndUndec);
                DataOut[0].Data = Result;
                this.DataOut[1].Data = res;
                // Setting the local to Zero stops the finally block from disposing the handle that
                // Result now holds. Only failed runs dispose it.
                hdm = FHANDLE.Zero;
                RaiseResultUpdated(Result, this.srcImage);
                Console.WriteLine();
            }
            catch (FvException ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw;
            }
            catch (CFviException ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw;
            }
            finally
            {
                // Runs on every exit path. It does nothing when the handle is Zero, which covers
                // rejected input and successful runs.
                DisposeHdm(hdm);
            }

        }


        /// <summary>
        /// Disposes only a non-zero handle. Any exception from disposing is written to the console
        /// and rethrown.
        /// </summary>
        private void DisposeHdm(FHANDLE hdm)
        {
            try
            {
                if (hdm != FHANDLE.Zero)
                {
                    hdm.Dispose();
                    hdm = FHANDLE.Zero;
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex);
                hdm = FHANDLE.Zero;
                throw;
            }
        }
        /// <summary>
        /// Loads the current property values into the handle in a fixed order. Each call is timed
        /// and logged through CheckError. A non-zero return shows a message box but does not stop
        /// the remaining calls.
        /// </summary>
        private void SetDMparam(FHANDLE hdm)
        {
            int s32_min;
            int s32_max;
            double dbl_min;
            double dbl_max;
            int s32;
            double dbl;
            f_dm_color_type dm_color;
            f_dm_symbol_type dm_symbol;
            int retVal;
            CFviTimeCounter cfviTimeCounter = new CFviTimeCounter();
            //シンボルサイズ
            s32_min = this.SizeCellsMin;
            s32_max = this.SizeCellsMax;
            cfviTimeCounter.Start();
            // The size bounds come from the getters, which have already been clamped, so min is at
            // most max when they reach the library.
            retVal = api.fnFIE_dm_set_size_minmax(hdm, s32_min, s32_max);
            var procTime = cfviTimeCounter.Stop();
            CheckError(retVal, "fnFIE_dm_set_size_minmax", procTime);

            //セルサイズ
            dbl_min = this.WidthCellMin;
            // The integer cell-width bounds are widened to double for the library call.
            dbl_max = this.WidthCellMax;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_cellwidth_minmax(hdm, dbl_min, dbl_max);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_cellwidth_minmax", procTime);

            //濃度分散下限しきい値
            s32 = this.MinVar;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_minvar(hdm, s32);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_minvar", procTime);

            //直交ずれ許容量
            s32 = this.SlantAllowance;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_slant_allowance(hdm, s32);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_slant_allowance", procTime);

            //タイムアウト時間
            dbl = this.DMTimeOut;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_timeout(hdm, dbl);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_timeout", procTime);

            //セルの色
            dm_color = this.DMColorType;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_color(hdm, dm_color);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_color", procTime);

            //シンボル種別
            dm_symbol = this.DMSymbolType;
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_set_symbol_type(hdm, dm_symbol);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_set_symbol_type", procTime);
        }
        /// <summary>
        /// Reads the settings back from the handle after detection as "Name,value," pieces. Joined,
        /// they form one comma-separated line such as
        /// "SlantAllowance,10,SizeCellsMin,8,...,DMTimeOut,0". The enum values print by name
        /// through string interpolation.
        /// </summary>
        private List<string> GetDMparam(ref FHANDLE hdm)
        {
            List<string> paramList = new List<string>();
            int slantAllowance = 0;
            int sizeMin = 0;
            int sizeMax = 0;
            double cellwidthMin = 0;
            double cellwidthMax = 0;
            int minvar = 0;
            f_dm_color_type cellColor = 0;
            f_dm_symbol_type symbolType = 0;
            double timeOut = 0;
            CFviTimeCounter cfviTimeCounter = new CFviTimeCounter();
            //直交ずれ許容量
            cfviTimeCounter.Start();
            var retVal = api.fnFIE_dm_get_slant_allowance(hdm, ref slantAllowance);
            var procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_slant_allowance", procTime);
            paramList.Add($"SlantAllowance,{slantAllowance},");

            //シンボルサイズ
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_size_minmax(hdm, ref sizeMin, ref sizeMax);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_size_minmax", procTime);
            paramList.Add($"SizeCellsMin,{sizeMin},");
            paramList.Add($"SizeCellsMax,{sizeMax},");

            //セルサイズ
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_cellwidth_minmax(hdm, ref cellwidthMin, ref cellwidthMax);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_cellwidth_minmax", procTime);
            paramList.Add($"WidthCellMin,{cellwidthMin},");
            paramList.Add($"WidthCellMax,{cellwidthMax},");
            //濃度分散下限しきい値
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_minvar(hdm, ref minvar);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_minvar", procTime);
            paramList.Add($"MinVar,{minvar},");

            //セルの色
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_color(hdm, ref cellColor);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_color", procTime);
            paramList.Add($"DMColorType,{cellColor},");

            //シンボル種別
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_symbol_type(hdm, ref symbolType);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_symbol_type", procTime);
            paramList.Add($"DMSymbolType,{symbolType},");

            //タイムアウト時間
            cfviTimeCounter.Start();
            retVal = api.fnFIE_dm_get_timeout(hdm, ref timeOut);
            procTime = cfviTimeCounter.Stop();

            CheckError(retVal, "fnFIE_dm_get_timeout", procTime);
            // The last piece has no trailing comma, so the joined line does not end with a
            // separator.
            paramList.Add($"DMTimeOut,{timeOut}");

            return paramList;
        }
        /// <summary>
        /// Allocates the handle, configures it, runs detection and returns two lists of result
        /// indexes: decoded codes first and undecoded codes second. The caller owns the handle
        /// through the ref parameter and must dispose it.
        /// </summary>
        private Tuple<List<int>, List<int>> DM_EXE(CFviImage m_image, ref FHANDLE hdm)
        {
            INT_PTR decoded_list;
            INT_PTR undecoded_list;


            var decoded_list_int = new List<int>();
            var undecoded_list_int = new List<int>();

            int num_decoded = 0;
            int num_undecoded = 0;

            CFviTimeCounter cfviTimeCounter = new CFviTimeCounter();
            try
            {
                //ハンドル割り当て
                hdm = FHANDLE.Zero;
                // The allocation is timed and logged like every other call. A non-zero code only
                // shows a message, so the Zero check that follows is what stops the run.
                cfviTimeCounter.Start();
                int ret = api.fnFIE_dm_alloc_obj(ref hdm);
                double procTime = cfviTimeCounter.Stop();

                CheckError(ret, "fnFIE_dm_alloc_obj", procTime);

                if (hdm == FHANDLE.Zero)
                {
                    throw new InvalidOperationException(
                        "hdm が無効です。fnFIE_dm_alloc_obj の戻り値を確認してください。");
                }
                //パラメータ

                SetDMparam(hdm);

                //認識処理開始
                cfviTimeCounter.Start();
                // The save setting converts to 0 for OFF and 1 for ON, in enum declaration order.
                // The path is passed with its trailing backslash as stored by the property.
                ret = fnDM_set_process_info((IntPtr)hdm, Convert.ToInt16(this.Saveintermediate), this.intermediateImageSavePath);
                procTime = cfviTimeCounter.Stop();

                CheckError(ret, "fnDM_set_process_info", procTime);

                cfviTimeCounter.Start();
                ret = api.fnFIE_dm_execute(hdm, m_image.GetFIEChild());
                procTime = cfviTimeCounter.Stop();

                CheckError(ret, "fnFIE_dm_execute", procTime);

                //認識結果取得
                List<string> paramList = GetDMparam(ref hdm);
                var joinParam = string.Join("", paramList);
                Console.WriteLine(joinParam);

                //認識成功
                decoded_list = INT_PTR.Zero;
                // These two queries do not go through CheckError. A non-zero code throws
                // FvException straight away and is not added to functionLogList.
                ret = api.fnFIE_dm_query_decoded(hdm, ref decoded_list, ref num_decoded);
                if (ret != 0)
                {
                    throw new FvException((f_err)ret,
                        "fnFIE_dm_query_decoded: エラーが発生しました。");
                }

                //認識失敗
                undecoded_list = INT_PTR.Zero;
                ret = api.fnFIE_dm_query_undecoded(hdm, ref undecoded_list, ref num_undecoded);
                if (ret != 0)
                {
                    throw new FvException((f_err)ret,
                        "fnFIE_dm_query_undecoded: エラーが発生しました。");
                }

                // Copies the native index arrays into managed lists. Later queries pass these
                // indexes back to the same handle to read each code's details.
                for (var i = 0; i < num_decoded; i++)
                {
                    decoded_list_int.Add(decoded_list[i]);
                }

                for (var i = 0; i < num_undecoded; i++)
                {
                    undecoded_list_int.Add(undecoded_list[i]);
                }


                return new Tuple<List<int>, List<int>>(decoded_list_int, undecoded_list_int);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For each undecoded code, draws a red center point and a red quadrilateral through its
        /// four corners. The size and cell-width queries only feed the call log.
        /// </summary>
        private void ConvertResultIntoOverlay_Undecoded(FHANDLE hdm, List<int> undecoded_list, Rectangle clippedarea)
        {
            double center_x = 0.0;
            double center_y = 0.0;
            int num_x = 0;
            int num_y = 0;
            double cell_width = 0.0;
            double cell_height = 0.0;
            CFviTimeCounter cfviTimeCounter = new CFviTimeCounter();
            // The library's coordinates are relative to the image window, so the window origin is
            // added. For example, a center at (12.5, 8) in a window starting at (100, 50) is drawn
            // at (112.5, 58).
            var clippedareaOffsetX = (double)clippedarea.X;
            var clippedareaOffsetY = (double)clippedarea.Y;
            for (int i = 0; i < undecoded_list.Count; i++)
            {
                //認識中心
                FMATRIX_PTR m = FMATRIX_PTR.Zero;
                cfviTimeCounter.Start();
                int retVal = api.fnFIE_dm_query_center(hdm, undecoded_list[i], ref center_x, ref center_y);
                double procTime = cfviTimeCounter.Stop();

                CheckError(retVal, "fnFIE_dm_query_center", procTime);
                CFviGdiPoint point = new CFviGdiPoint(center_x + clippedareaOffsetX, center_y + clippedareaOffsetY);
                point.Pen.Color = Color.Red;
                //シンボルサイズ
                cfviTimeCounter.Start();
                retVal = api.fnFIE_dm_query_size(hdm, undecoded_list[i], ref num_x, ref num_y);
                procTime = cfviTimeCounter.Stop();

                CheckError(retVal, "fnFIE_dm_query_size", procTime);

                //セル幅
                cfviTimeCounter.Start();
                retVal = api.fnFIE_dm_query_cellwidth(hdm, undecoded_list[i], ref cell_width, ref cell_height);
                procTime = cfviTimeCounter.Stop();

                CheckError(retVal, "fnFIE_dm_query_cellwidth", procTime);

                //コーナー座標
                cfviTimeCounter.Start();
                retVal = api.fnFIE_dm_query_corner(hdm, undecoded_list[i], ref m);
                procTime = cfviTimeCounter.Stop();

                CheckError(retVal, "fnFIE_dm_query_corner", procTime);
                CFviGdiPolyline polyline = new CFviGdiPolyline(MakePolyline(m, clippedareaOffsetX, clippedareaOffsetY));
                polyline.Pen.Color = Color.Red;
                polyline.Pen.Width = 4;

                // Figures are added only after all four queries, so a failing query that throws
                // leaves no partial mark for that code.
                this.OverlayOut.Figures.Add(point);
                this.OverlayOut.Figures.Add(polyline);



                Console.WriteLine("中心X座標," + string.Format("{0:0.00}", center_x + clippedareaOffsetX) + "," + "中心Y座標," + string.Format("{0:0.00}", center_y + clippedareaOffsetY));
                // Set to the same total on every pass. It stays unchanged when the list is empty.
                showDMCountUndec = undecoded_list.Count.ToString();

            }
        }
        /// <summary>
        /// For each decoded code, draws a green center point, a green outline and its text, adds a
        /// row to dmResultListToDialog, and returns the texts in index order.
        /// </summary>
        private List<string> ConvertResultIntoOverlay_Decoded(FHANDLE hdm, List<int> decoded_list,
                                                                 Rectangle clippedarea)
        {
            double center_x = 0.0;
            double center_y = 0.0;
            int num_x = 0;
            int num_y = 0;
            double cell_width = 0.0;
            double cell_height = 0.0;
            CFviTimeCounter cfviTimeCounter = new CFviTimeCounter();
            var clippedareaOffsetX = (double)clippedarea.X;
            var clippedareaOffsetY = (double)clippedarea.Y;
            List<string> decodedStringList = new List<string>();
            for (int i = 0; i < decoded_list.Count; i++)
            {
                //認識中心
                FMATRIX_PTR m = FMATRIX_PTR.Zero;
                UCHAR_PTR decoded_string = UCHAR_PTR.Zero;
                int byte_length = 0;
                try
                {
                    cfviTimeCounter.Start();
                    var retVal = api.fnFIE_dm_query_center(hdm, decoded_list[i], ref center_x, ref center_y);
                    double procTime = cfviTimeCounter.Stop();

                    CheckError(retVal, "fnFIE_dm_query_center", procTime);
                    CFviGdiPoint point = new CFviGdiPoint(center_x + clippedareaOffsetX, center_y + clippedareaOffsetY);
                    point.Brush.Color = Color.LightGreen;

                    //シンボルサイズ
                    cfviTimeCounter.Start();
                    retVal = api.fnFIE_dm_query_size(hdm, decoded_list[i], ref num_x, ref num_y);
                    procTime = cfviTimeCounter.Stop();

                    CheckError(retVal, "fnFIE_dm_query_size", procTime);

                    //セル幅
                    cfviTimeCounter.Start();
                    retVal = api.fnFIE_dm_query_cellwidth(hdm, decoded_list[i], ref cell_width, ref cell_height);
                    procTime = cfviTimeCounter.Stop();

                    CheckError(retVal, "fnFIE_dm_query_cellwidth", procTime);

                    //コーナー座標
                    cfviTimeCounter.Start();
                    retVal = api.fnFIE_dm_query_corner(hdm, decoded_list[i], ref m);
                    procTime = cfviTimeCounter.Stop();

                    CheckError(retVal, "fnFIE_dm_query_corner", procTime);

                    CFviGdiPolyline polyline = new CFviGdiPolyline(MakePolyline(m, clippedareaOffsetX, clippedareaOffsetY));
                    polyline.Pen.Color = Color.LightGreen;
                    polyline.Pen.Width = 4;

                    //文字列取得
                    cfviTimeCounter.Start();
                    retVal = api.fnFIE_dm_query_message(hdm, decoded_list[i], ref decoded_string, ref byte_length);
                    procTime = cfviTimeCounter.Stop();

                    CheckError(retVal, "fnFIE_dm_query_message", procTime);

                    // The text is read as ANSI up to its first zero byte. byte_length does not
                    // limit the read.
                    string str = Marshal.PtrToStringAnsi((IntPtr)decoded_string);

                    decodedStringList.Add(str);

                    CFviGdiString strFigure = new CFviGdiString(str);
                    strFigure.Font.Height = 30;
                    strFigure.BkMode = BkMode.Opaque;
                    strFigure.BkColor = Color.Black;
                    strFigure.Color = Color.LightGreen;
                    // The label sits at the smallest corner X and the largest corner Y. For
                    // corners with x {10, 50, 52, 12} and y {20, 22, 60, 58}, it is placed at (10,
                    // 60) plus the window offset.
                    CFviPoint fviPoint = new CFviPoint(SearchMinX(m) + clippedareaOffsetX, SearchMaxY(m) + clippedareaOffsetY);
                    strFigure.Position = fviPoint;

                    OverlayOut.Figures.Add(point);
                    OverlayOut.Figures.Add(polyline);
                    OverlayOut.Figures.Add(strFigure);

                    Console.WriteLine("中心X座標," + string.Format("{0:0.00}", center_x + clippedareaOffsetX) + "," + "中心Y座標," + string.Format("{0:0.00}", center_y + clippedareaOffsetY) + "," +
                                      "セル幅," + string.Format("{0:0.00}", cell_width) + "," +
                                      "セル高さ," + string.Format("{0:0.00}", cell_height) + "," +
                                      "コード内容," + str);
                    // Stored with the window offset added, matching the drawn overlay and the
                    // console line.
                    dmResultListToDialog.Add(new dmResultToDialog { center_x = center_x + clippedareaOffsetX, center_y = center_y + clippedareaOffsetY, CellWidth = cell_width, CellHeight = cell_height, Code = str });
                }
                catch (FvException ex)
                {
                    // Library errors from this code's queries are shown and then rethrown, which
                    // stops processing of the remaining codes.
                    MessageBox.Show(ex.Message);
                    throw;
                }
            }
            return decodedStringList;
        }
        /// <summary>
        /// The corner matrix holds X in row 0 and Y in row 1, with one column per corner. These
        /// scans expect exactly four columns.
        /// </summary>
        private double SearchMinX(FMATRIX_PTR matrix)
        {
            double minX = matrix[0, 0];
            for (int i = 1; i < 4; i++)
            {
                if (minX > matrix[0, i]) minX = matrix[0, i];
            }

            return minX;
        }
        private double SearchMaxY(FMATRIX_PTR matrix)
        {
            double maxY = matrix[1, 0];
            for (int i = 1; i < 4; i++)
            {
                if (maxY < matrix[1, i]) maxY = matrix[1, i];
            }
            return maxY;
        }
        /// <summary>
        /// Builds a closed polyline through the four corners in the order the library returns them,
        /// shifted by the window offset, so the outline follows rotated or slanted codes.
        /// </summary>
        private CFviPolyline MakePolyline(FMATRIX_PTR matrix, double offsetX, double offsetY)
        {
            CFviPolyline polyline = new CFviPolyline();
            polyline.Close = true;
            CFviPoint[] points = new CFviPoint[4];
            for (int i = 0; i < 4; i++)
                points[i] = new CFviPoint(matrix[0, i] + offsetX, matrix[1, i] + offsetY);

            polyline.Clear();
            for (int i = 0; i < 4; i++)
                polyline.Add(points[i]);

            return polyline;
        }
        /// <summary>
        /// Rebuilds all display output and dialog rows from one detection run. It returns the
        /// decoded texts, or an empty list when nothing was decoded. The handle must be the one the
        /// indexes came from.
        /// </summary>
        public List<string> MakeDMoverlay(CFviImage m_image, FHANDLE hdm, Tuple<List<int>, List<int>> Result_DecAndUndec)
        {
            OverlayOut.Figures.Clear();
            this.OverlayOutSummaryDM.Figures.Clear();
            this.dmResultListToDialog.Clear();
            List<string> Result_str = new List<string>();

            this.summaryDM.Scaling = false;
            this.summaryDM.BkMode = BkMode.Opaque;
            this.summaryDM.BkColor = Color.Black;
            this.summaryDM.Color = Color.White;
            // The summary font is 10% of the height of the view last passed to SetupOverlay, or of
            // the view created with the node if none has been passed yet.
            this.summaryDM.Font.Height = (int)(this.View.Size.Height * .1);


            int num_decoded = Result_DecAndUndec.Item1.Count;
            int num_undecoded = Result_DecAndUndec.Item2.Count;

            // The window's origin is passed down as the offset that converts library coordinates
            // into full-image coordinates.
            var clippedarea = m_image.Window;

            this.showDMCountDec = num_decoded.ToString();
            this.showDMCountUndec = num_undecoded.ToString();

            // The three cases below do not overlap: no codes at all, only undecoded codes, or at
            // least one decoded code.
            if (num_decoded == 0 && num_undecoded == 0)
            {
                summaryDM.Text = "DMなし";
                summaryDM.Color = Color.Red;
                System.Console.WriteLine("DMは見つかりませんでした");
            }

            if (num_decoded == 0 && num_undecoded > 0)
            {
                summaryDM.Text = "DMあり";
                summaryDM.Color = Color.LightGreen;
                ConvertResultIntoOverlay_Undecoded(hdm, Result_DecAndUndec.Item2, clippedarea);
            }

            if (num_decoded > 0)
            {
                summaryDM.Text = "DMあり";
                summaryDM.Color = Color.LightGreen;
                // Undecoded marks are added before decoded ones in both branches, so when they
                // overlap on the view, the decoded figures are drawn last.
                if (num_undecoded > 0)
                {
                    ConvertResultIntoOverlay_Undecoded(hdm, Result_DecAndUndec.Item2, clippedarea);
                    Result_str = ConvertResultIntoOverlay_Decoded(hdm, Result_DecAndUndec.Item1, clippedarea);
                }
                else
                {
                    Result_str = ConvertResultIntoOverlay_Decoded(hdm, Result_DecAndUndec.Item1, clippedarea);
                }
            }
            OverlayOutSummaryDM.Figures.Add(summaryDM);
            return Result_str;
        }
        /// <summary>
        /// Never throws on a bad code. It shows a message box for any non-zero return and records
        /// every call, failed or not, in functionLogList.
        /// </summary>
        private void CheckError(int err, string apiName, double procTime)
        {
            try
            {
                if (err != 0)
                {
                    MessageBox.Show($"{err} : {apiName} : エラーが発生しました。");
                }
                FunctionLog funcLog = new FunctionLog(err, apiName, procTime);
                functionLogList.Add(funcLog);
            }
            catch (CFviException)
            {
                throw;
            }
        }
        /// <summary>
        /// Makes sure the save folder exists and holds no earlier intermediate images, and returns
        /// it with a trailing backslash. Execute stores the returned path back into the property.
        /// </summary>
        private string MakeFolderToSaveIntermediateImages(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    path = CreateDefaultIntermediateImageSavePath();
                }

                // An existing folder is not recreated. Only files matching the intermediate
                // pattern are removed, and all other contents stay.
                if (Directory.Exists(path))
                {
                    DeleteIntermediateImageFiles(path);
                }
                else
                {
                    Directory.CreateDirectory(path);
                }
                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }
                return path;
            }
            catch(Exception ex)
            {
                // The error is shown and then rethrown, so Execute stops before reading the input
                // image.
                MessageBox.Show("中間画像保存用フォルダの作成に失敗しました。\n" + ex.Message, "エラー",
 MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }

        }

        /// <summary>
        /// Deletes the intermediate images in the top level of the folder. A file that cannot be
        /// deleted is skipped silently, and the rest are still processed.
        /// </summary>
        private static void DeleteIntermediateImageFiles(string path)
        {
            foreach (var filePath in Directory.GetFiles(path, IntermediateImageFilePattern, SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(filePath);
                // The pattern search can also return names whose extension only starts with "bmp",
                // so the prefix and exact extension are checked again before deleting.
                if (!fileName.StartsWith("n", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetExtension(fileName), ".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes intermediate images only from folders inside IntermediateRootPath. The session
        /// folder is then removed if empty, and the root is removed if empty too. Any exception is
        /// written to the console and not rethrown.
        /// </summary>
        public void CleanupIntermediateImages()
        {
            try
            {
                var path = intermediateImageSavePath;
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    return;
                }

                // Both paths are made absolute. The root gets a trailing separator, so the root
                // itself and a sibling such as "DataMatrixHelperPluginX" fail the prefix test. A
                // folder the user chose elsewhere is never touched.
                var fullPath = Path.GetFullPath(path).TrimEnd('\\');
                var rootPath = Path.GetFullPath(IntermediateRootPath).TrimEnd('\\') + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                DeleteIntermediateImageFiles(fullPath);

                // The folder is deleted only when nothing else remains in it, so unrelated files
                // keep the folder in place.
                if (Directory.GetFileSystemEntries(fullPath).Length == 0)
                {
                    Directory.Delete(fullPath);
                }

                var rootDir = rootPath.TrimEnd('\\', Path.DirectorySeparatorChar);
                if (Directory.Exists(rootDir) && Directory.GetFileSystemEntries(rootDir).Length == 0)
                {
                    Directory.Delete(rootDir);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Has no effect for this node. All the work happens in Execute.
        /// </summary>
        public override void Update(object sender, EventArgs e)
        {
        }
        public override void Prepare(object sender, EventArgs e)
        {
        }
        public override void Restore(object sender, EventArgs e)
        {
        }
        public override void Reset(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Records the view, then replaces all of the display's overlays with this node's two
        /// overlays. Code marks scale with the image, and the summary label keeps a fixed screen
        /// size.
        /// </summary>
        public override void Draw(CFviImageView view)
        {
            this.SetupOverlay(view);
            view.Display.Overlays.Clear();
            view.Display.Overlays.Add(OverlayOut);
            view.Display.Overlays.Add(OverlayOutSummaryDM);
            OverlayOut.Scaling = true;
            OverlayOutSummaryDM.Scaling = false;
            OverlayOut.Enable = true;
            view.Refresh();
        }
        /// <summary>
        /// Removes only this node's overlays and leaves any others on the display.
        /// </summary>
        public override void Clear(CFviImageView view)
        {
            if (view != null)
            {
                view.Display.Overlays.Remove(OverlayOut);
                view.Display.Overlays.Remove(OverlayOutSummaryDM);
                view.Refresh();
            }
        }
        public override void ChangeVisibleLevel(VisibleLevel level)
        {
            base.ChangeVisibleLevel(level);
        }
        /// <summary>
        /// Stores the view so that MakeDMoverlay can size the summary font from it.
        /// </summary>
        public override void SetupOverlay(CFviImageView view)
        {
            base.SetupOverlay(view);
            this.View = view;
        }
        /// <summary>
        /// Releases the base overlay setup for both the given view and the last stored view.
        /// </summary>
        public override void DisposeOverlay(CFviImageView view)
        {
            base.DisposeOverlay(view);
            base.DisposeOverlay(this.View);
        }
        /// <summary>
        /// Returns the settings dialog bound to this node. The view and options are not used.
        /// </summary>
        public Form Create(CFviImageView view, params object[] options)
        {
            return new FormDialog(this);
        }
    }
}

/*
 * Lets a user pick a replay .db file, load it in the background, choose devices and running
 * parameters, and write a chosen time range to an .xls workbook through the Jet OLE DB provider.
 * Loading runs on a thread-pool thread: _choseSrcDb starts LoadDB, which opens the file through
 * SystemReplayDbManager, calls GetTableColumn in mode 2 to fill the parameter lists, and then
 * restores the last saved selection from an XML file next to the executable. Export needs LoadDB
 * to have run first, because it reads systemReplayDb and the loaded _startTime/_endTime.
 * ExportExcel creates one sheet per chosen device with GetTableColumn mode 1, then inserts one row
 * per device for each interval step using mode 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using CommonLib;
using System.Threading;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using VD.ReplayDb;
using IVD.ReplayDb;
using System.Collections.ObjectModel;
using System.Xml;
using System.Windows;
using System.Data.OleDb;
using System.Data;
using IVD.Common;

namespace ExportTool
{
    class MainViewModel : INotifyPropertyChanged
    {
        #region 公共变量
        /// <summary>
        /// 属性修改事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 属性值改变
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region 构造函数
        public MainViewModel()
        {

        }
        #endregion

        #region 私有变量
        /// <summary>
        /// 主线程的上下文
        /// </summary>
        IAsyncContext _asyncContext = new AsyncContext();
        /// <summary>
        ///checkbox 配置保存的节点
        /// </summary>
        string _saveFile = AppDomain.CurrentDomain.BaseDirectory + "ExportToolConfi.xml";
        /// <summary>
        /// 开始时间
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// 结束时间
        /// </summary>
        private DateTime _endTime;
        /// <summary>
        /// 机组型号
        /// </summary>
        private string _machineType;
        /// <summary>
        /// 选择的开始时间
        /// </summary>
        private DateTime _selectStartTime;
        /// <summary>
        /// 选择的结束时间
        /// </summary>
        private DateTime _selectEndTime;
        /// <summary>
        /// 导出按钮是否可用
        /// </summary>
        private bool _exportBTEnable = true;
        /// <summary>
        /// 间隔时间
        /// </summary>
        private string _interval = "10";
        /// <summary>
        /// 导出进度
        /// </summary>
        private double _exportProgress;
        /// <summary>
        /// 设备选择
        /// </summary>
        private ObservableCollection<ChooseTable> _chooseTables = new ObservableCollection<ChooseTable>();
        /// <summary>
        /// 室内机运行参数选择
        /// </summary>
        private ObservableCollection<ChooseTable> _chooseIDUParameter = new ObservableCollection<ChooseTable>();
        /// <summary>
        /// 室外机运行参数选择
        /// </summary>
        private ObservableCollection<ChooseTable> _chooseODUParameter = new ObservableCollection<ChooseTable>();
        /// <summary>
        /// 系统运行参数选择
        /// </summary>
        private ObservableCollection<ChooseTable> _chooseSysParameter = new ObservableCollection<ChooseTable>();
        /// <summary>
        /// 加载导出提示文字
        /// </summary>
        private string _promptText = "当前进度：";
        /// <summary>
        /// 源数据文件
        /// </summary>
        private string _srcDbFile = "";
        /// <summary>
        /// 源数据文件
        /// </summary>
        private string _srcDbFileName = "";
        /// <summary>
        /// 导出文件路径
        /// </summary>
        private string _aimDbFile = "";
        /// <summary>
        /// 导出文件名
        /// </summary>
        private string _aimDbFileName = "";
        private RelayCommand _choseSrcDbCommand;
        /// <summary>
        /// Set by LoadDB and read by ExportExcel; it stays null until a source file has loaded, and
        /// ExportExcel refuses to run while it is null.
        /// </summary>
        private ISystemReplayDb systemReplayDb;
        private RelayCommand _choseAimDbCommand;
        private RelayCommand _exportDbCommand;
        private RelayCommand _saveChoosedCommand;
        #endregion

        #region 公共属性
        /// <summary>
        /// Rebuilt from AimDbFile on every read, so each OLE DB call targets the path currently
        /// chosen. Jet 4.0 with "Excel 8.0" reads and writes the binary .xls format, which is why
        /// the save dialog only offers *.xls.
        /// </summary>
        private string ConnectString
        {
            get
            {
                return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + AimDbFile + ";Extended Properties=Excel 8.0;";
            }
        }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                _startTime = value;
                this.OnPropertyChanged("StartTime");
            }
        }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                _endTime = value;
                this.OnPropertyChanged("EndTime");
            }
        }

        /// <summary>
        /// 机组型号
        /// </summary>
        public string MachineType
        {
            get { return _machineType; }
            set
            {
                _machineType = value;
                this.OnPropertyChanged("MachineType");
            }
        }

        /// <summary>
        /// 选择的开始时间
        /// </summary>
        public DateTime SelectStartTime
        {
            get { return _selectStartTime; }
            set
            {
                _selectStartTime = value;
                this.OnPropertyChanged("SelectStartTime");
            }
        }

        /// <summary>
        /// 选择的结束时间
        /// </summary>
        public DateTime SelectEndTime
        {
            get { return _selectEndTime; }
            set
            {
                _selectEndTime = value;
                this.OnPropertyChanged("SelectEndTime");
            }
        }

        /// <summary>
        /// 导出按钮是否可用
        /// </summary>
        public bool ExportBTEnable
        {
            get { return _exportBTEnable; }
            set
            {
                _exportBTEnable = value;
                this.OnPropertyChanged("ExportBTEnable");
            }
        }

        /// <summary>
        /// 间隔时间
        /// </summary>
        public string Interval
        {
            get { return _interval; }
            set
            {
                _interval = value;
                this.OnPropertyChanged("Interval");
            }
        }

        /// <summary>
        /// 设备选择
        /// </summary>
        public ObservableCollection<ChooseTable> ChooseTables
        {
            get { return _chooseTables; }
            set
            {
                _chooseTables = value;
                this.OnPropertyChanged("ChooseTables");
            }
        }

        /// <summary>
        /// 室内机运行参数选择
        /// </summary>
        public ObservableCollection<ChooseTable> ChooseIDUParameter
        {
            get { return _chooseIDUParameter; }
            set
            {
                _chooseIDUParameter = value;
                this.OnPropertyChanged("ChooseIDUParameter");
            }
        }

        /// <summary>
        /// 室外机运行参数选择
        /// </summary>
        public ObservableCollection<ChooseTable> ChooseODUParameter
        {
            get { return _chooseODUParameter; }
            set
            {
                _chooseODUParameter = value;
                this.OnPropertyChanged("ChooseODUParameter");
            }
        }

        /// <summary>
        /// 系统运行参数选择
        /// </summary>
        public ObservableCollection<ChooseTable> ChooseSysParameter
        {
            get { return _chooseSysParameter; }
            set
            {
                _chooseSysParameter = value;
                this.OnPropertyChanged("ChooseSysParameter");
            }
        }

        /// <summary>
        /// 加载导出提示文字
        /// </summary>
        public string PromptText
        {
            get { return _promptText; }
            set
            {
                _promptText = value;
                this.OnPropertyChanged("PromptText");
            }
        }

        /// <summary>
        /// 导出进度
        /// </summary>
        public double ExportProgress
        {
            get { return _exportProgress; }
            set
            {
                _exportProgress = value;
                this.OnPropertyChanged("ExportProgress");
            }
        }

        /// <summary>
        /// 源数据文件
        /// </summary>
        public string SrcDbFile
        {
            get { return _srcDbFile; }
            set
            {
                _srcDbFile = value;
                this.OnPropertyChanged("SrcDbFile");
            }
        }
        /// <summary>
        /// The RelayCommand is created on the first read of the property and reused after that; the
        /// same pattern is used by the other three command properties.
        /// </summary>
        public ICommand ChoseSrcDbCommand
        {
            get
            {
                if (_choseSrcDbCommand == null)
                {
                    _choseSrcDbCommand = new RelayCommand(x =>
                    {
                        _choseSrcDb();
                    });
                }
                return _choseSrcDbCommand;
            }
        }
        /// <summary>
        /// If the dialog is cancelled, the method returns before any state changes and nothing is
        /// reloaded. If a file is picked, the source path and a suggested export name are stored,
        /// and then the database is loaded on a pool thread so the window stays responsive.
        /// </summary>
        public void _choseSrcDb()
        {
            OpenFileDialog save = new OpenFileDialog();
            save.InitialDirectory = SrcDbFile;
            save.Filter = "(*.db)|*.db";
            if (save.ShowDialog() == true)
            {
                this.SrcDbFile = save.FileName;
                _srcDbFileName = save.SafeFileName;
                // The suggested export name drops the last three characters when the name contains
                // ".db". For example, "site.db" becomes "site", and the save dialog then adds the
                // .xls extension from its filter.
                if (_srcDbFileName.Contains(".db"))
                {
                    _aimDbFileName = _srcDbFileName.Substring(0, _srcDbFileName.Length - 3);
                }
                else
                {
                    _aimDbFileName = _srcDbFileName + ".xls";
                }
            }
            else
            {
                return;
            }
            // LoadDB runs off the UI thread. Any exception it throws is reported in a message box
            // instead of being lost on the pool thread.
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    LoadDB();
                }
                catch (Exception e)
                {
                    MessageBox.Show("加载异常：" + e.Message);
                }
            });
        }

        /// <summary>
        /// 导出文件路径
        /// </summary>
        public string AimDbFile
        {
            get { return _aimDbFile; }
            set
            {
                _aimDbFile = value;
                this.OnPropertyChanged("AimDbFile");
            }
        }
        public ICommand ChoseAimDbCommand
        {
            get
            {
                if (_choseAimDbCommand == null)
                {
                    _choseAimDbCommand = new RelayCommand(x =>
                    {
                        _choseAimDb();
                    });
                }
                return _choseAimDbCommand;
            }
        }
        /// <summary>
        /// Pre-fills the dialog with the name derived from the source file. Only a confirmed choice
        /// changes AimDbFile, so cancelling keeps the previous target.
        /// </summary>
        private void _choseAimDb()
        {
            try
            {
                SaveFileDialog save = new SaveFileDialog();

                save.RestoreDirectory = true;
                save.FileName = _aimDbFileName;
                save.Filter = "(*.xls)|*.xls";
                if (save.ShowDialog() == true)
                {
                    this.AimDbFile = save.FileName;
                    _aimDbFileName = save.SafeFileName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("选择失败！" + ex.Message);
            }
        }

        public ICommand ExportDbCommand
        {
            get
            {
                if (_exportDbCommand == null)
                {
                    _exportDbCommand = new RelayCommand(x =>
                    {
                        _exportDb();
                    });
                }
                return _exportDbCommand;
            }
        }
        /// <summary>
        /// These checks run on the UI thread before any work is queued: a source, a target and a
        /// positive whole-number interval are all required. For example, "0", "-5" and "abc" are
        /// all rejected here.
        /// </summary>
        private void _exportDb()
        {
            if (SrcDbFile == "")
            {
                MessageBox.Show("请选择源数据库！");
                return;
            }
            if (AimDbFile == "")
            {
                MessageBox.Show("请选择目标路径！");
                return;
            }
            int time = -1;
            if (!Int32.TryParse(Interval, out time) || time <= 0)
            {
                MessageBox.Show("数据间隔时间不正确！");
                return;
            }
            // The export itself runs on a pool thread. ExportExcel repeats the time-range checks
            // there, because the selected times can only be compared with the loaded range after a
            // load.
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    ExportExcel();
                }
                catch (Exception e)
                {
                    MessageBox.Show("导出异常：" + e.Message);
                }
            });

        }
        /// <summary>
        /// Progress is shown as a fraction: 0 resets the bar, and ExportExcel raises it toward 1 as
        /// it goes.
        /// </summary>
        private void LoadProcess(double p)
        {
            ExportProgress = p;
        }
        /// <summary>
        /// The export button stays disabled for the whole load, and is enabled again both on the
        /// early return and at the end.
        /// </summary>
        private void LoadDB()
        {
            ExportBTEnable = false;
            PromptText = "加载数据：";
            SystemReplayDbManager manager = new SystemReplayDbManager();
            // CreateSystemDbByFile reports load progress through LoadProcess. A null result means
            // the file could not be read as a replay database, so the method undoes the prompt
            // state and returns.
            systemReplayDb = manager.CreateSystemDbByFile(SrcDbFile, LoadProcess);//读取时间段
            if (systemReplayDb == null)
            {
                MessageBox.Show("请选择正确的数据库文件！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            StartTime = systemReplayDb.LoadedTime;//页面加载开始时间
            EndTime = systemReplayDb.LastUpdatedTime;//页面加载结束时间
            // Spaces become underscores because MachineType is later used as an XML element name
            // in the selection file, and XML names cannot contain spaces.
            MachineType = systemReplayDb.MachineType.Replace(' ', '_');//机组型号
            SelectStartTime = _startTime;
            SelectEndTime = _endTime;
            // New empty collections replace the old ones, so lists from a previously loaded file
            // do not mix with the new device's parameters. Each replacement raises PropertyChanged
            // so the bound views switch over.
            ChooseTables = new ObservableCollection<ChooseTable>();
            ChooseIDUParameter = new ObservableCollection<ChooseTable>();
            ChooseODUParameter = new ObservableCollection<ChooseTable>();
            ChooseSysParameter = new ObservableCollection<ChooseTable>();

            // Loads page data for the whole recorded range, from LoadedTime to LastUpdatedTime,
            // before any device variables are enumerated.
            manager.LoadPageData(new TimeFragment(_startTime, _endTime), LoadProcess);

            MessageBox.Show("加载完成！请选择要导出的时间段。");
            LoadProcess(0);
            ObservableCollection<ChooseTable> tempChooseTables = new ObservableCollection<ChooseTable>();
            foreach (IDeviceDb devdb in systemReplayDb.DeviceDbs.OrderBy(x => x.CustomID))
            {
                int nCustom = devdb.CustomID;
                // Only devices with CustomID 1–64, 241–244 or 61696 are offered. ExportExcel
                // applies the same three ranges, so the device list and the exported sheets match.
                if ((nCustom >= 241 && nCustom <= 244) || (nCustom >= 1 && nCustom <= 64) || (nCustom == 61696))
                {
                    string name = devdb.Name;
                    bool isMainControl = false;
                    // Device 61696 is renamed 主控 and flagged as main control. For that device,
                    // GetTableColumn takes every variable as a system parameter instead of
                    // filtering by the indoor and outdoor ID ranges.
                    if (nCustom == 61696)//阀组
                    {
                        name = "主控";
                        isMainControl = true;
                    }
                    if (ChooseTables.Select(x => x).Where(x => x.CustomId == nCustom).Count() <= 0)
                    {
                        tempChooseTables.Add(new ChooseTable(nCustom, name));
                        // Mode 2 does not build SQL here. It fills the three parameter lists from
                        // this device's variables, and the string it returns is ignored.
                        GetTableColumn(devdb.DeviceVarSetDb, _startTime, _endTime, isMainControl, 2);//初始化各个设备下的运行参数列表

                    }
                }
            }
            // Devices are collected in a temporary list and added in one post to the UI thread,
            // because ChooseTables is bound to the view and is changed on that thread.
            AddChooseTableChilds(this.ChooseTables, tempChooseTables);
            Thread.Sleep(1000);

            // _readChoosed can only tick items that already exist in the collections, so it is
            // posted after the additions queued above; the one-second pause comes before it is
            // posted.
            _asyncContext.AsyncPost(x => _readChoosed(), null);//读取上次选择
            ExportBTEnable = true;
        }
        /// <summary>
        /// 在主线程增加单条选择项
        /// </summary>
        /// <param name="chooseTables"></param>
        /// <param name="child"></param>
        private void AddChooseTableChild(ObservableCollection<ChooseTable> chooseTables, ChooseTable child)
        {
            // Posts a single Add to the UI-thread context, with no duplicate check, unlike
            // AddChooseTableChilds.
            _asyncContext.AsyncPost(x =>
            {
                chooseTables.Add(child);
            }, null);
        }

        /// <summary>
        /// 在主线程增加多条选择项
        /// </summary>
        /// <param name="chooseTables"></param>
        /// <param name="childs"></param>
        private void AddChooseTableChilds(ObservableCollection<ChooseTable> chooseTables, ObservableCollection<ChooseTable> childs)
        {
            // Runs on the UI thread and skips any child whose CustomId is already in the target
            // collection. This lets repeated mode 2 calls for several devices add each indoor,
            // outdoor or system parameter only once.
            _asyncContext.AsyncPost(x =>
            {
                foreach (var tt in childs)
                {
                    var tempChoosed = chooseTables.Select(y => y).Where(y => y.CustomId == tt.CustomId);
                    if (tempChoosed.Count() <= 0)
                    {
                        chooseTables.Add(tt);
                    }
                }
            }, null);
        }
        /// <summary>
        /// Every early return puts the progress back to 0 and enables the export button again.
        /// Validation comes first, then the target file is deleted, then all sheets are created,
        /// and only after that are rows inserted, so every sheet exists before the first insert.
        /// </summary>
        private void ExportExcel()
        {
            ExportBTEnable = false;
            if (systemReplayDb == null)
            {
                MessageBox.Show("无法加载正常的源数据！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            // The selection is copied into locals, so the rest of the export uses one fixed range
            // even if the bound properties change while the export runs.
            DateTime temStart = SelectStartTime;
            DateTime temEnd = SelectEndTime;
            //时间段筛选
            if (temEnd <= temStart)
            {
                MessageBox.Show("导出的开始时间必须大于结束时间！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            if (temEnd > _endTime)
            {
                MessageBox.Show("导出的结束时间超出范围！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            // The start may be up to 999 ms earlier than the loaded start. For example, with a
            // loaded start of 10:00:00.500, a chosen start of 10:00:00 passes, because
            // 10:00:00.999 is not before 10:00:00.500.
            if (temStart.AddMilliseconds(999) < _startTime)
            {
                MessageBox.Show("导出的开始时间超出范围！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            // At least one full interval must fit in the range. With Interval 10, a 5-second range
            // is rejected, while exactly 10 seconds is accepted.
            if (temStart.AddSeconds(Convert.ToInt32(Interval)) > temEnd)
            {
                MessageBox.Show("导出的开始时间和结束时间间隔太短！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            //通讯参数筛选
            int devCount = ChooseTables.Select(x => x).Where(x => x.IsChoosed == true).Count();
            // At least one device and at least one parameter in any of the three lists must be
            // ticked; the nested ifs reject only when all three parameter lists are empty.
            if (devCount <= 0)
            {
                MessageBox.Show("请选择要导出的设备！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            if (ChooseSysParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() <= 0)
            {
                if (ChooseIDUParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() <= 0)
                {
                    if (ChooseODUParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() <= 0)
                    {
                        MessageBox.Show("请选择要导出的参数！");
                        LoadProcess(0);
                        ExportBTEnable = true;
                        return;
                    }
                }
            }
            //选择参数比较多，数据量大时，给出提醒
            if (ChooseTables.Select(x => x).Where(x => x.IsChoosed == true).Count() >= 5)//设备选择
            {
                // The "large data" warning needs at least 5 devices together with either at least
                // 10 system parameters or at least 10 each of indoor and outdoor parameters, and a
                // range longer than one hour.
                if (ChooseSysParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() >= 10//系统参数选择
                     || (ChooseIDUParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() >= 10//室内机参数选择
                        && ChooseODUParameter.Select(x => x).Where(x => x.IsChoosed == true).Count() >= 10))//室外机参数选择
                {
                    if (temStart.AddHours(1) < SelectEndTime)//导出超过1小时的比较大的数据
                    {
                        if (MessageBox.Show("导出数据量较大，等待时间较长！确定要继续吗？", "注意", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        {
                            LoadProcess(0);
                            ExportBTEnable = true;
                            return;
                        }
                    }
                }
            }
            // This range warning is separate from the one above, so a large selection over more
            // than an hour brings up two Yes/No prompts in a row; answering No to either cancels
            // the export.
            if (temStart.AddHours(1) < SelectEndTime)//导出超过1小时的比较大的数据
            {
                if (MessageBox.Show("导出范围较长，等待时间会比较长（时间选择建议1小时以内）！确定要继续吗？", "注意", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    LoadProcess(0);
                    ExportBTEnable = true;
                    return;
                }
            }
            //开始生成数据库
            PromptText = "导出进度：";
            LoadProcess(0);
            try
            {
                // The old file is removed, and Jet creates a new workbook on the first CREATE
                // TABLE. File.Delete does not fail when the file is missing, so only a locked or
                // protected file reaches the catch.
                File.Delete(AimDbFile);
            }
            catch (Exception)
            {
                MessageBox.Show("无法覆盖文件！");
                LoadProcess(0);
                ExportBTEnable = true;
                return;
            }
            // Builds one sheet per ticked device. A device with no ticked parameters still gets a
            // sheet containing only the 时间 column.
            foreach (IDeviceDb devdb in systemReplayDb.DeviceDbs.OrderBy(x => x.CustomID))//建立数据表
            {
                int nCustom = devdb.CustomID;
                StringBuilder sql = new StringBuilder("Create table ");
                if ((nCustom >= 241 && nCustom <= 244) || (nCustom >= 1 && nCustom <= 64) || (nCustom == 61696))
                {
                    if (ChooseTables.Select(x => x).Where(x => x.CustomId == nCustom && x.IsChoosed == true).Count() > 0)
                    {
                        string name = devdb.Name;
                        bool isMainControl = false;
                        if (nCustom == 61696)//阀组
                        {
                            name = "主控";
                            isMainControl = true;
                        }
                        sql.Append("[" + name + "]");
                        sql.Append("(");//开始表（ ();
                        // Mode 1 returns the column list with " Text" after each name. Every
                        // column is text, which matches the quoted string values that mode 0
                        // inserts.
                        sql.Append(GetTableColumn(devdb.DeviceVarSetDb, temStart, temEnd, isMainControl, 1));
                        sql.Append(")");
                        // A failed CREATE shows the provider's message, because showMessagebox is
                        // true, and stops the export. Sheets created before the failure stay in
                        // the file.
                        if (!ExecuteSQLToExcel(sql.ToString(), temStart, temEnd, true))
                        {
                            ExportBTEnable = true;
                            return;
                        }
                    }
                }
            }
            int impInterval = Convert.ToInt32(Interval);//数据间隔
            // allCount is the number of steps, not rows. For example, a 60-second range with
            // interval 10 gives 6. The loop below runs for t = 0, 10, …, 60 seconds, which is 7
            // passes, so progress goes 0/6 … 6/6 and ends at exactly 1.
            double allCount = (new TimeSpan(temEnd.Ticks) - new TimeSpan(temStart.Ticks)).TotalSeconds / impInterval;//总导入数据条数
            double currCount = 0;
            // Each pass writes one row to every ticked device's sheet, timestamped t. The end
            // bound is inclusive, so the last row can fall exactly on temEnd.
            for (DateTime t = temStart; t <= temEnd; t = t.AddSeconds(impInterval))//插入数据
            {
                foreach (IDeviceDb devdb in systemReplayDb.DeviceDbs.OrderBy(x => x.CustomID))
                {
                    int nCustom = devdb.CustomID;
                    if ((nCustom >= 241 && nCustom <= 244) || (nCustom >= 1 && nCustom <= 64) || (nCustom == 61696))
                    {
                        if (ChooseTables.Select(x => x).Where(x => x.CustomId == nCustom && x.IsChoosed == true).Count() > 0)
                        {
                            string name = devdb.Name;
                            bool isMainControl = false;
                            if (nCustom == 61696)//阀组
                            {
                                name = "主控";
                                isMainControl = true;
                            }
                            DateTime temntime = DateTime.Now;
                            // Looks up the sheet name as the provider lists it, which may have a
                            // trailing "$". This opens its own connection, so each device on each
                            // step opens two connections: this one and the insert.
                            name = GetTrueTableName(name, temStart, temEnd);
 
                            Console.WriteLine("获取数据花销：" + (DateTime.Now - temntime).TotalSeconds);
                            // The query window runs from the loaded start up to t. Each parameter
                            // therefore takes the last value its GetCurPvsByTime callback reports
                            // in that window, and t becomes the row's 时间 value.
                            string sql = GetTableColumn(devdb.DeviceVarSetDb, _startTime, t, isMainControl, 0);
                            // Jet addresses an Excel worksheet as name followed by "$" inside
                            // brackets. Mode 0 has already supplied the "(columns) values(...)"
                            // part.
                            sql = "insert into [" + name + "$]" + sql;
                            DateTime temntime2 = DateTime.Now;
                            if (!ExecuteSQLToExcel(sql, temStart, temEnd, true))
                            {
                                ExportBTEnable = true;
                                return;
                            }
                            Console.WriteLine("写入文件花销：" + (DateTime.Now - temntime2).TotalSeconds);//0.05
                        }
                    }
                }
                // Progress is reported before the counter is incremented, so the first step shows
                // 0 and the last shows allCount/allCount.
                LoadProcess(currCount / allCount);
                currCount = currCount + 1;
            }
            LoadProcess(0);
            MessageBox.Show("导出完成！");
            ExportBTEnable = true;

        }


        /// <summary>
        /// 获取列名 和 insert 值
        /// </summary>
        /// <param name="deviceVarSetDB"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="isMainControl"></param>
        /// <param name="reInsertSql">0 插入数据   1 插入列名  2获取需要显示的列表</param>
        /// <returns></returns>
        private string GetTableColumn(IDeviceVarSetDb deviceVarSetDB, DateTime startTime, DateTime endTime, bool isMainControl, int reInsertSql)
        {
            // Walks the same six variable sets in the same Order sequence in every mode. Because
            // of this, the column list built in mode 1 and the values built in mode 0 stay aligned
            // as long as the ticked parameters have not changed between the two calls.
            string columns = "";
            if (deviceVarSetDB == null)
            {
                return "";
            }
            // The row's time value is written as the long time followed by the short date, both in
            // the current culture's format, quoted and with a trailing comma like every other
            // value.
            string value = "'" + endTime.ToLongTimeString() + " " + endTime.ToShortDateString() + "',";
            // Mode 1 declares column types for CREATE TABLE. Modes 0 and 2 only need the bare
            // column name.
            if (reInsertSql == 1)
            {
                columns = "时间 Text,";
            }
            else
            {
                columns = "时间,";
            }
            ObservableCollection<ChooseTable> tempChooseSysParameter = new ObservableCollection<ChooseTable>();//系统运行参数
            ObservableCollection<ChooseTable> tempChooseIDUParameter = new ObservableCollection<ChooseTable>();//室内机运行参数
            ObservableCollection<ChooseTable> tempChooseODUParameter = new ObservableCollection<ChooseTable>();//室外机运行参数
            // Without main control, only IDs 65536–131071 (0x10000–0x1FFFF, indoor) and
            // 1179648–1245183 (0x120000–0x12FFFF, outdoor) pass. For the main-control device every
            // variable passes, and all of them go to the system list.
            if (deviceVarSetDB.BitVarDbSet != null)
                foreach (IBitVarDb item in deviceVarSetDB.BitVarDbSet.BitVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            // lastValue keeps the value from the final callback. If the callback
                            // never runs, the cell gets the single space it started with, and a
                            // null value is written as the text "null".
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                lastValue = pwt.Value == null ? "null" : pwt.Value.ToString();
                            });
                            // Single quotes are doubled so that a value containing an apostrophe
                            // still forms one valid SQL string literal.
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }

                }
            if (deviceVarSetDB.ByteVarDbSet != null)
                foreach (var item in deviceVarSetDB.ByteVarDbSet.AnalogVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                // For byte variables whose Attr contains "Code", the cast to short
                                // selects the four-digit hex overload. For example, 60 is written
                                // as "003C". Other byte values use ToString.
                                lastValue = pwt.Value == null ? "null" : item.Attr.Contains("Code") ? _getState((short)pwt.Value.Value) : pwt.Value.ToString();
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }

                }
            if (deviceVarSetDB.DecimalVarDbSet != null)
                foreach (var item in deviceVarSetDB.DecimalVarDbSet.AnalogVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                lastValue = pwt.Value == null ? "null" : pwt.Value.ToString();
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }
                }
            if (deviceVarSetDB.DoubleVarDbSet != null)
                foreach (var item in deviceVarSetDB.DoubleVarDbSet.AnalogVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                lastValue = pwt.Value == null ? "null" : pwt.Value.ToString();
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }
                }
            if (deviceVarSetDB.EnumByteVarDbSet != null)
                foreach (var item in deviceVarSetDB.EnumByteVarDbSet.EnumVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                   {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                //枚举值的选择
                                if (pwt.Value != null)
                                {
                                    // A value with no matching EnumKey leaves lastValue unchanged.
                                    // The cell then keeps the text from an earlier callback, or
                                    // the initial space.
                                    if (item.EnumInfos.Where(x => (x.EnumKey == pwt.Value && pwt.Value != null)).FirstOrDefault() != null)
                                    {
                                        lastValue = item.EnumInfos.Where(x => (x.EnumKey == pwt.Value && pwt.Value != null)).FirstOrDefault().EnumValue;
                                    }
                                }
                                else
                                {
                                    lastValue = "null";
                                }
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }
                }
            if (deviceVarSetDB.Int16VarDbSet != null)
                foreach (var item in deviceVarSetDB.Int16VarDbSet.AnalogVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                // For Int16 variables, "Code" attributes go through the _getState
                                // overload that matches the value's type. Other values are written
                                // as plain numbers.
                                lastValue = pwt.Value == null ? "null" : item.Attr.Contains("Code") ? _getState(pwt.Value.Value) : pwt.Value.ToString();
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }
                }
            if (deviceVarSetDB.Int32VarDbSet != null)
                foreach (var item in deviceVarSetDB.Int32VarDbSet.AnalogVarDbs
                    .OrderBy(x => x.Order)
                    .Where(x => ((x.CustomID >= 65536 && x.CustomID <= 131071)     //室内机
                             || (x.CustomID >= 1179648 && x.CustomID <= 1245183)   //室外机
                             || isMainControl)))                                   //系统参数
                {
                    if (reInsertSql == 0)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            string lastValue = " ";//为避免溢出Excel最大长度255，此处将Excel的插入值设成字符串。数值则转为数字，日期转为日期格式
                            item.GetCurPvsByTime(startTime, endTime, pwt =>
                            {
                                // For Int32 variables with a "ReleaseTime" attribute, the int
                                // overload unpacks the four bytes into a "YY/MM/DD(NN)" text.
                                // Other values are written as plain numbers.
                                lastValue = pwt.Value == null ? "null" : item.Attr.Contains("ReleaseTime") ? _getState(pwt.Value.Value) : pwt.Value.ToString();
                            });
                            value += "'" + lastValue.Replace("'", "''") + "',";
                            columns += item.Name + ",";
                        }
                    }
                    else if (reInsertSql == 1)
                    {
                        if (IsParameterChoosed(item.CustomID, isMainControl))
                        {
                            columns += item.Name + " Text,";
                        }
                    }
                    else if (reInsertSql == 2)//初始化列表
                    {
                        BulidParameterList(item.CustomID, item.Name, isMainControl, tempChooseSysParameter, tempChooseIDUParameter, tempChooseODUParameter);
                    }
                }
            // Only the trailing comma is removed. For example, "时间,A,B," becomes "时间,A,B".
            if (columns != "" && columns.Last() == ',') { columns = columns.Remove(columns.Length - 1); }
            // The replacement runs before the list is wrapped in "(...)" below, so the wrapping
            // parentheses survive. For example, a column named "T(in)" becomes "T_in_".
            columns = ReplaceSpecialChar(columns);//替换掉一些特殊字符，表名长度限制31
            if (reInsertSql == 0)
            {
                if (value != "" && value.Last() == ',') { value = value.Remove(value.Length - 1); }
                // Only mode 0 returns a VALUES clause, in the form "(时间,A) values('time
                // date','1')", ready to follow "insert into [sheet$]".
                columns = "(" + columns + ") values(" + value + ")";
            }
            else if (reInsertSql == 2)//初始化列表
            {
                // Mode 2 hands its collected parameters to the UI thread. Duplicates across
                // devices are dropped there, so the lists hold each CustomId once.
                AddChooseTableChilds(this.ChooseSysParameter, tempChooseSysParameter);
                AddChooseTableChilds(this.ChooseIDUParameter, tempChooseIDUParameter);
                AddChooseTableChilds(this.ChooseODUParameter, tempChooseODUParameter);
            }
            return columns;
        }
        /// <summary>
        /// 判断该参数是否被选择
        /// </summary>
        /// <param name="CustomID"></param>
        /// <param name="isMainControl"></param>
        /// <returns></returns>
        private bool IsParameterChoosed(int CustomID, bool isMainControl)
        {
            // A main-control parameter is looked up only in the system list. Other parameters are
            // looked up only in the list that their ID range selects. An ID missing from its list
            // counts as not chosen.
            if (isMainControl)//系统参数
            {
                if (this.ChooseSysParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() > 0)
                {
                    if (this.ChooseSysParameter.Select(x => x).Where(x => x.CustomId == CustomID).FirstOrDefault().IsChoosed)
                    {
                        return true;
                    }
                }
            }
            else
            {
                if ((CustomID >= 65536 && CustomID <= 131071)    //室内机
                    &&(this.ChooseIDUParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() > 0))
                {
                    if (this.ChooseIDUParameter.Select(x => x).Where(x => x.CustomId == CustomID).FirstOrDefault().IsChoosed)
                    {
                        return true;
                    }
                }
                if ((CustomID >= 1179648 && CustomID <= 1245183)   //室外机
                    && (this.ChooseODUParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() > 0))
                {
                    if (this.ChooseODUParameter.Select(x => x).Where(x => x.CustomId == CustomID).FirstOrDefault().IsChoosed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 构建运行参数
        /// </summary>
        /// <param name="CustomID"></param>
        /// <param name="name"></param>
        /// <param name="isMainControl"></param>
        /// <param name="tempChooseSysParameter"></param>
        /// <param name="tempChooseIDUParameter"></param>
        /// <param name="tempChooseODUParameter"></param>
        /// <returns></returns>
        private bool BulidParameterList(int CustomID, string name, bool isMainControl, ObservableCollection<ChooseTable> tempChooseSysParameter, ObservableCollection<ChooseTable> tempChooseIDUParameter, ObservableCollection<ChooseTable> tempChooseODUParameter)
        {
            // Sorts a variable into one of the three temporary lists and skips IDs already in that
            // list. An ID outside both ranges on a non-main-control device is not added anywhere.
            if (isMainControl)//系统参数
            {
                if (tempChooseSysParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() <= 0)
                {
                    tempChooseSysParameter.Add(new ChooseTable(CustomID, name));
                }
            }
            else
            {
                if ((CustomID >= 65536 && CustomID <= 131071))    //室内机
                {
                    if (tempChooseIDUParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() <= 0)
                    {
                        tempChooseIDUParameter.Add(new ChooseTable(CustomID, name));
                    }
                }
                if ((CustomID >= 1179648 && CustomID <= 1245183))    //室外机
                {
                    if (tempChooseODUParameter.Select(x => x).Where(x => x.CustomId == CustomID).Count() <= 0)
                    {
                        tempChooseODUParameter.Add(new ChooseTable(CustomID, name));
                    }
                }
            }
            // The method always returns false; callers ignore the result.
            return false;
        }
        /// <summary>
        /// 替换掉一些特殊字符
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private string ReplaceSpecialChar(string content)
        {
            // Only /, \, ( and ) are replaced with underscores; a null input becomes an empty
            // string.
            if (content == null)
            { return ""; }
            content = content.Replace('/', '_');
            content = content.Replace('\\', '_');
            content = content.Replace('(', '_');
            content = content.Replace(')', '_');
            return content;
        }
        /// <summary>
        /// 删除已经存在的Sheet
        /// </summary>
        /// <param name="deleteTable"></param>
        private void DeleteExistSheet(string deleteTable, DateTime startTime, DateTime endTime)
        {
            // With an empty deleteTable, every table the provider lists is dropped. Otherwise only
            // the exact name is dropped. A "$" is added when the listed name lacks one, so the
            // drop targets the worksheet. Errors are only written to the console.
            try
            {
                using (OleDbConnection conn = new OleDbConnection(ConnectString))
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        DataTable sheetName = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                        if (sheetName != null)
                        {
                            for (int i = 0; i < sheetName.Rows.Count; i++)
                            {
                                string name = sheetName.Rows[i][2].ToString().Trim();
                                if (deleteTable != "")
                                {
                                    if (deleteTable == name)
                                    {
                                        if (name.Contains("$"))
                                        {
                                            cmd.CommandText = "Drop table [" + name + "]";
                                        }
                                        else
                                        {
                                            cmd.CommandText = "Drop table [" + name + "$]";
                                        }
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    if (name.Contains("$"))
                                    {
                                        cmd.CommandText = "Drop table [" + name + "]";
                                    }
                                    else
                                    {
                                        cmd.CommandText = "Drop table [" + name + "$]";
                                    }
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("DeleteExistSheet:" + ex.Message);
            }
        }
        /// <summary>
        /// 执行写入Excel
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private bool ExecuteSQLToExcel(string sql, DateTime startTime, DateTime endTime, bool showMessagebox = false)
        {
            // Opens and closes its own connection for each statement. On failure it returns false
            // and shows the error only when showMessagebox is true; the time parameters are not
            // read.
            try
            {
                using (OleDbConnection conn = new OleDbConnection(ConnectString))
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                if (showMessagebox)
                {
                    MessageBox.Show("写入excle失败：" + ex.Message);
                }
                return false;
            }
        }
        /// <summary>
        /// 获取真正的表名
        /// </summary>
        /// <param name="name"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private string GetTrueTableName(string name, DateTime startTime, DateTime endTime)
        {
            // Returns the first listed table whose name contains the given name, or the given name
            // unchanged if nothing matches or the schema read fails.
            try
            {
                using (OleDbConnection conn = new OleDbConnection(ConnectString))
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        DataTable sheetName = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                        if (sheetName != null)
                        {
                            for (int i = 0; i < sheetName.Rows.Count; i++)
                            {
                                string tname = sheetName.Rows[i][2].ToString().Trim();
                                // Column 2 of the OLE DB tables schema is TABLE_NAME.
                                if (tname.Contains(name))
                                {
                                    return tname;
                                }
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetTrueTableName:" + ex.Message);
            }
            return name;
        }
        /// <summary>
        /// 读取 挑选运行参数
        /// </summary>
        private void _readChoosed()
        {
            // Restores the indoor, outdoor and system parameter ticks. Device ticks in
            // ChooseTables are not saved or restored.
            try
            {
                _readChoosedPar(this.ChooseIDUParameter, "ChooseIDUParameter");
                _readChoosedPar(this.ChooseODUParameter, "ChooseODUParameter");
                _readChoosedPar(this.ChooseSysParameter, "ChooseSysParameter");
            }
            catch (Exception e)
            {
                MessageBox.Show("读取配置失败!"+e.Message);
            }
        }
        /// <summary>
        /// 读取 挑选运行参数
        /// </summary>
        /// <param name="choose"></param>
        /// <param name="nodeName"></param>
        void _readChoosedPar(ObservableCollection<ChooseTable> choose, string nodeName)
        {
            // Does nothing when the file is missing or there is no element for the current
            // MachineType. Only the first element with that name is read.
            XmlDocument doc = new XmlDocument();
            if (File.Exists(_saveFile))
            {
                doc.Load(_saveFile);
                XmlElement root = doc.DocumentElement;
                if (root != null && root.GetElementsByTagName(MachineType) != null && root.GetElementsByTagName(MachineType).Count > 0)//机型的筛选
                {
                    //获取上次保存的选择列表
                    XmlElement typeElement = (XmlElement)root.GetElementsByTagName(MachineType)[0];
                    XmlNodeList idus = typeElement.GetElementsByTagName(nodeName);
                    if (idus != null && idus.Count > 0)
                    {
                        XmlNodeList Pars = idus[0].ChildNodes;
                        if (Pars != null)
                        {
                            foreach (XmlNode par in Pars)
                            {
                                int customId = 0;
                                // Entries that are not whole numbers are skipped. IDs that are not
                                // in the current list are ignored.
                                if (Int32.TryParse(par.InnerText, out customId))
                                {
                                    var tempChoosed = choose.Select(x => x).Where(x => x.CustomId == customId).FirstOrDefault();
                                    if (tempChoosed != null)
                                    {
                                        // Only sets ticks and never clears them, so parameters
                                        // that are already ticked stay ticked.
                                        tempChoosed.IsChoosed = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public ICommand SaveChoosedCommand
        {
            get
            {
                if (_saveChoosedCommand == null)
                {
                    _saveChoosedCommand = new RelayCommand(x =>
                    {
                        _saveChoosed();
                    });
                }
                return _saveChoosedCommand;
            }
        }
        /// <summary>
        /// 保存 挑选运行参数
        /// </summary>
        private void _saveChoosed()
        {
            // The saved layout has a root element, one child named after MachineType, and under it
            // three list elements, each holding a Par element with the CustomId of every ticked
            // parameter.
            try
            {
                XmlDocument doc = new XmlDocument();
                // Creates a minimal file with an XML declaration and an empty root, so the Load
                // below always has a document to read.
                if (!File.Exists(_saveFile))
                {
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
                    doc.AppendChild(doc.CreateElement("root"));
                    doc.Save(_saveFile);
                }
                doc.Load(_saveFile);
                XmlElement root = doc.DocumentElement;
                //删除所有同机型的条目
                if (root.GetElementsByTagName(this.MachineType) != null)
                {
                    // Earlier entries for this machine type are removed in reverse order before
                    // the new one is added, so each save leaves one current selection per machine
                    // type.
                    int count = root.GetElementsByTagName(this.MachineType).Count;
                    for (int i = count - 1; i >= 0; i--)
                    {
                        root.RemoveChild(root.GetElementsByTagName(this.MachineType)[i]);
                    }
                }
                //创建节点
                XmlElement images = doc.CreateElement(this.MachineType);
                root.AppendChild(images);

                XmlElement idu = doc.CreateElement("ChooseIDUParameter");
                images.AppendChild(idu);
                foreach (ChooseTable ch in this.ChooseIDUParameter)
                {
                    if (ch.IsChoosed)
                    {
                        XmlElement idusel = doc.CreateElement("Par");
                        idusel.InnerText = ch.CustomId.ToString();
                        idu.AppendChild(idusel);
                    }
                }

                XmlElement odu = doc.CreateElement("ChooseODUParameter");
                images.AppendChild(odu);
                foreach (ChooseTable ch in this.ChooseODUParameter)
                {
                    if (ch.IsChoosed)
                    {
                        XmlElement odusel = doc.CreateElement("Par");
                        odusel.InnerText = ch.CustomId.ToString();
                        odu.AppendChild(odusel);
                    }
                }
                XmlElement sys = doc.CreateElement("ChooseSysParameter");
                images.AppendChild(sys);
                foreach (ChooseTable ch in this.ChooseSysParameter)
                {
                    if (ch.IsChoosed)
                    {
                        XmlElement syssel = doc.CreateElement("Par");
                        syssel.InnerText = ch.CustomId.ToString();
                        sys.AppendChild(syssel);
                    }
                }
                doc.Save(_saveFile);
                MessageBox.Show("操作成功！");
            }
            catch (Exception e)
            {
                MessageBox.Show("保存选择失败：" + e.Message);
            }
        }
        /// <summary>
        ///全部选择与否判断 设备选择
        /// </summary>
        /// <param name="isChecked"></param>
        public void _devChoosed(bool isChecked)
        {
            ChangeCheckState(isChecked, ChooseTables);
        }
        /// <summary>
        /// 全部选择与否判断 室内机
        /// </summary>
        /// <param name="isChecked"></param>
        public void _iduChoosed(bool isChecked)
        {
            ChangeCheckState(isChecked, ChooseIDUParameter);
        }
        /// <summary>
        /// 全部选择与否判断 室外机
        /// </summary>
        /// <param name="isChecked"></param>
        public void _oduChoosed(bool isChecked)
        {
            ChangeCheckState(isChecked, ChooseODUParameter);
        }
        /// <summary>
        /// 全部选择与否判断 系统
        /// </summary>
        /// <param name="isChecked"></param>
        public void _mainCtrlChoosed(bool isChecked)
        {
            ChangeCheckState(isChecked, ChooseSysParameter);
        }
        /// <summary>
        /// 遍历集合改变选择状态
        /// </summary>
        /// <param name="isChecked"></param>
        /// <param name="list"></param>
        private void ChangeCheckState(bool isChecked, ObservableCollection<ChooseTable> list)
        {
            // Sets every item to the given state; with an empty list it does nothing.
            foreach (ChooseTable item in list)
            {
                if (isChecked)
                {
                    item.IsChoosed = true;
                }
                else
                {
                    item.IsChoosed = false;
                }
            }
        }
        #endregion

        #region 值编码转换
        /// <summary>
        /// 值编码转换
        /// </summary>
        /// <param name="pvValue"></param>
        /// <returns></returns>
        private string _getState(int pvValue)
        {
            // Each of the top three bytes holds two decimal digits in its two nibbles. For
            // example, 0x19031512 gives year 0x19 → 19, month 0x03 → 3 and day 0x15 → 15. The low
            // byte 0x12 is kept as binary 18, so the result is "19/03/15(18)  ".
            byte year = (byte)(pvValue >> 24);
            year = _modifyValue(year);
            byte month = (byte)((pvValue & 0xFF0000) >> 16);
            month = _modifyValue(month);
            byte day = (byte)((pvValue & 0xFF00) >> 8);
            day = _modifyValue(day);
            int ms = pvValue & 0xFF;
            return string.Format("{0:D2}/{1:D2}/{2:D2}({3:D2})  ", year, month, day, ms);
        }
        private byte _modifyValue(byte rawValue)
        {
            // If the low nibble is 10 or more, the byte is not a valid digit pair and is returned
            // as its raw binary value. For example, 0x1A gives 26. Otherwise 0x25 gives 2*10+5 =
            // 25.
            byte dig2 = (byte)(rawValue & 0x000f);
            if (dig2 >= 0x0A)
            {
                return rawValue;
            }
            return (byte)(((rawValue >> 4) * 10) + dig2);
        }
        /// <summary>
        /// Byte转换
        /// </summary>
        /// <param name="pvValue"></param>
        /// <returns></returns>
        private string _getState(byte pvValue)
        {
            // Formats the byte as two uppercase hex digits. For example, 10 gives "0A".
            return string.Format("{0:X2}", pvValue);
        }
        /// <summary>
        /// Int16转换
        /// </summary>
        /// <param name="pvValue"></param>
        /// <returns></returns>
        private string _getState(short pvValue)
        {
            // Formats as four uppercase hex digits. For example, 255 gives "00FF", and a negative
            // short prints its two's-complement digits, so -1 gives "FFFF".
            return string.Format("{0:X4}", pvValue);
        }
        #endregion
    }
}

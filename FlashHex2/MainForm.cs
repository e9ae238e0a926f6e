/*
 * Windows Forms front end that finds a programmer on a serial port, asks a web server for write
 * records tied to a target device's serial number, and sends them to the programmer as framed
 * packets. Button clicks start work on background threads. BaseProcess2 walks the numbered bigstep
 * stages, polls fields that UI handlers set (type_device, stopping) and pushes status to the
 * controls through cached MethodInvoker delegates run with Control.Invoke. StopProcess runs on its
 * own thread and works with the worker through the stopping field before it sends a stop packet
 * and aborts the worker. A second tab asks the server for a serial number and stores it in the
 * programmer, a third shows the programmer's remaining quotas, and all texts come from a Language
 * table or from built-in Russian strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ClassLibrary1;

namespace FlashHex2
{
    /// <summary>
    /// Single form that holds the controls, the worker logic and the packet builders; nearly all
    /// coordination between the UI thread and the workers goes through private fields rather than
    /// parameters, so the order in which BaseProcess2 sets those fields matters to every handler
    /// that reads them.
    /// </summary>
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Button button_start;
        private Label label_info;
        private Panel panel_progressbase;
        private Panel panel_progress;
        /// <summary>
        /// Hidden list refilled by ShowComPorts before each operation; its item count serves as the
        /// "any ports at all" check, and no code in the form selects an item in it.
        /// </summary>
        private ComboBox comboBox_comport;
        /// <summary>
        /// Hidden; when checked at click time it raises is_changecode to 1, which changes byte 6 of
        /// the frames built by ConvertMasBigPacket and the kind of closing packet
        /// AllPacketsOnDevice sends; nothing in the form sets is_changecode back to 0.
        /// </summary>
        private CheckBox checkBox_changecode;
        private Button button_stop;
        /// <summary>
        /// Device-type list shown in step 2; StepManipul replaces the designer items with a
        /// six-entry list whose first entry depends on serial_dev, and button_tdsel_Click copies
        /// the selected index into type_device.
        /// </summary>
        private ComboBox comboBox_typedev;
        private Label label_bigstep;
        /// <summary>
        /// "Continue" button of step 2; its click is what releases BaseProcess2 from its wait loop.
        /// </summary>
        private Button button_tdsel;
        private Panel panel1;
        private Label label1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Button button_GetSerialDevice;
        private Label label2;
        private ComboBox comboBox_deviceGS;
        private Label label_infopsn;
        private Button button_ru;
        private Button button_en;
        private Button button_es;
        /// <summary>
        /// Board or version list whose contents comboBox_typedev_SelectedIndexChanged rebuilds for
        /// each device position; its index becomes type_pl.
        /// </summary>
        private ComboBox comboBox_typepl;
        private TabPage tabPage_info;
        /// <summary>
        /// Text area of the info tab, written only from GetInfoWrTr through this.Invoke.
        /// </summary>
        private Label label_InfoWR;

        /// <summary>
        /// Connection to the programmer shared by all flows; StopProcess replaces it with a fresh
        /// instance, so the next run does not reuse the aborted run's object.
        /// </summary>
        private TranslatorInfo CurrTr = new TranslatorInfo();

        private int typecurrproc = 0; //0 - выбор параметров работы, 1 - чтение файла и формирование пакетов, 2 - запись пакетов

        /// <summary>
        /// The worker and StopProcess write this and then Invoke ShowInfo; a new value reaches the
        /// screen only after such an Invoke.
        /// </summary>
        private int state = -1;         //-1 - нет ничего, 0 - поиск, 1 - не найден, 2 - найден, 3 - загрузка хекс а память, 4 - начало записи, 5 - ошибка записи, 6 - пошла запись, 7 - записано,  8 - ошибка загрузки с сервера, 9 - остановлено, 10 - серийный номер не получен, 11 - прибор деактивирован, 12 - ошибка доступа к серверу, 13 - некорректный конец записи
                                        //14 - флаг в устр-ве не установлен, 15 - некорректная остановка, 16 - ошибка записи

        private int stateetap = 0;      //для 6 - текущий пакет
        /// <summary>
        /// Number of packets or frames in the current write; divisor in ShowInfo's percentage and
        /// in ShowProgress's width, and reset to 0 by StopProcess.
        /// </summary>
        private int maxetap;
        private int countp = 0;     //для 6 - номер попытки для текущего пакета
        private int counterror = 0;
        /// <summary>
        /// Remaining-seconds estimate computed in ShowInfo; it keeps its last value whenever the
        /// measured speed is 0.
        /// </summary>
        private int prognozsec = 0;
        /// <summary>
        /// Set right before the packet loop begins; ShowInfo measures elapsed time and speed from
        /// it.
        /// </summary>
        private DateTime start;
        /// <summary>
        /// Counts reply reads that returned null, summed over every attempt of every packet; only
        /// StopProcess clears it.
        /// </summary>
        private int counttmz = 0;

        /// <summary>
        /// Worker running BaseProcess2; StopProcess aborts it and sets it to null, and the info tab
        /// will not query the programmer while it is alive.
        /// </summary>
        private Thread BaseThread;
        /// <summary>
        /// Thread running StopProcess, started either by the stop button or by FormClosed.
        /// </summary>
        private Thread StopThread;
        /// <summary>
        /// Delegates created once in the constructor and handed to Control.Invoke from worker
        /// threads, which runs them on the UI thread; which control's Invoke is called only picks
        /// the thread, not what the delegate updates.
        /// </summary>
        private MethodInvoker MethodShowInfo;
        private MethodInvoker MethodProgress;
        private MethodInvoker MethodEnable;
        private MethodInvoker MethodStepManipul;

        /// <summary>
        /// -1 means search all ports (FindTranlator2 or FindTranslator()); any other value is the
        /// number parsed from a "COMn" entry and is passed to FindTranslator(n).
        /// </summary>
        private int comport_number = -1;
        /// <summary>
        /// 0 or 1; chooses between 0x04 and 0x05 in legacy frames and between the 0x14 and 0x15
        /// closing packets.
        /// </summary>
        private int is_changecode = 0;

        /// <summary>
        /// Drives which device list StepManipul builds and how BaseProcess2 remaps the chosen
        /// index; values 0 and 0x00FFFFFF abort the run.
        /// </summary>
        private int serial_dev = 0;    //серийник устройства
        /// <summary>
        /// Read only by EnableButton; the worker sets it back to 1 on each exit it handles itself.
        /// </summary>
        private int is_enable = 1;   //1 - можно запустить прошивку, 0 - нет

        /// <summary>
        /// Protocol between threads: StopProcess sets 1, the worker checks it between steps, sets 2
        /// and returns, which ends StopProcess's wait. It stays 2 after a stop until
        /// button_start_Click resets it, so button_stop_Click ignores clicks until a new start.
        /// </summary>
        private int stopping = 0;    //0 - нет, 1- процесс запущен, 2 - остановка прошла штатно, -1 - ошибка

        /// <summary>
        /// Also serves as the idle test: -1 makes StopProcess and FormClosed do nothing, and
        /// FormClosed waits for it to return to -1.
        /// </summary>
        private int bigstep = -1;      //-1 - нет ничего, 0 - инициализация, 1 - сбор информации, 2 - выбор типа устройства, 3 - подготовка к записи, 4 - запись
        /// <summary>
        /// Written only by OprosToStop, so it keeps the result of the latest stop attempt; ShowInfo
        /// appends the "not stopped" suffix to several error messages when it is -1.
        /// </summary>
        private int stopstate = 0;   //0 - не пробовали, 1 - успешно, -1 - неуспешно

        /// <summary>
        /// While 1 (around StartProcessD) the stop button is disabled, StopProcess returns at once
        /// and FormClosing cancels closing.
        /// </summary>
        private int step3_state = 0; //0 - ничего, 1 - подготовка к записи

        /// <summary>
        /// Starts at -1; button_tdsel_Click sets it to a list index, which ends the wait in
        /// BaseProcess2, and after the remapping there it holds the type code sent to the server
        /// and named by ShowInfo.
        /// </summary>
        private int type_device = -1;   //0 - оружие, 1 - повязка, 2 - радиобаза, 3 - контрольная точка, 4 - ретранслятор, 5 - модуль регенерации

        /// <summary>
        /// Index chosen in comboBox_typepl, passed unchanged to the server as the tpl parameter.
        /// </summary>
        private int type_pl = -1;       //0 - старая, 1 - новая

        /*0 - "Поиск программатора"
        1 - "Программатор не найден"
        2 - "Программатор найден"
        3 - "Загрузка с сервера..."
        4 - "Начало отправки...";
        5 - "Запрос на чтение данных увенчался неудачей"
        6 - ". Остановлено не успешно или не остановлено"
        7 - "Оружие"
        8 - "Повязка"
        9 - "Радиобаза"
        10 - "Контрольная точка"
        11 - "Прошивается устройство с SN "
        12 - ". Прогресс: "
        13 - "  ; Осталось секунд - "
        14 - " (больше "
        15 - " минут); Прошло: "
        16 - " cек."
        17 - "Успешно завершено"
        18 - "Ошибка загрузки с сервера"
        19 - ". Остановлено не успешно или не остановлено"
        20 - "Остановлено"
        21 - "Серийный номер прошиваемого устройства не получен"
        22 - "Программатор деактивирован (прошивка невозможна)"
        23 - "Ошибка получения данных. Проверьте подключение к Интернету"
        24 - "Прошиваемое устройство не готово для записи. Ошибка!"
        25 - "Процесс прерван, но устройство не остановлено или остановлено некорректно."
        26 - "Ошибка записи."
        27 - "Шаг 0. Инициализация..."
        28 - "Шаг 1. Сбор информации..."
        29 - "Шаг 2. Выбор типа прошиваемого устройства..."
        30 - "Шаг 3. Подготовка к записи..."
        31 - "Шаг 3. Подготовка к записи... НЕ ПРОИЗВОДИТЕ НИКАКИХ ДЕЙСТВИЙ!"
        32 - "Шаг 4. Запись..."
        33 - "Некорректный конец записи"
        34 - "Ретранслятор"
        35 - "Модуль регенерации"
        36 - "Прошивка"
        37 - "Запас прошивок"
        38 - "Запас запросов серийного номера"
        39 - "Ошибка получения информации"
        */
        public Language LangConf;
        /// <summary>
        /// Message table read by ShowInfo and GetInfoWrTr; only slots 0 to 39 are filled, in the
        /// order of the list above, by ReloadLangMainForm.
        /// </summary>
        private string[] glob_langconf = new string[100];

        /// <summary>
        /// InitializeComponent must run first because ReloadLangMainForm and ShowComPorts write to
        /// the controls it creates; the delegates are bound before any worker can be started.
        /// </summary>
        public MainForm()
        {
            // Creates the controls and hooks the button, tab and form-closing handlers.
            InitializeComponent();
            MethodShowInfo = ShowInfo;
            MethodProgress = ShowProgress;
            MethodEnable = EnableButton;
            MethodStepManipul = StepManipul;

            LangConf = new Language();
            ReloadLangMainForm();

            ShowComPorts();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout that builds every control, places them on three tabs, puts the
        /// language buttons and the progress bar outside the tabs, and hooks the event handlers;
        /// several of the Russian texts set here are replaced by ReloadLangMainForm once a language
        /// table is loaded.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.button_start = new System.Windows.Forms.Button();
            this.label_info = new System.Windows.Forms.Label();
            this.panel_progressbase = new System.Windows.Forms.Panel();
            this.panel_progress = new System.Windows.Forms.Panel();
            this.comboBox_comport = new System.Windows.Forms.ComboBox();
            this.checkBox_changecode = new System.Windows.Forms.CheckBox();
            this.button_stop = new System.Windows.Forms.Button();
            this.comboBox_typedev = new System.Windows.Forms.ComboBox();
            this.label_bigstep = new System.Windows.Forms.Label();
            this.button_tdsel = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.comboBox_typepl = new System.Windows.Forms.ComboBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.label_infopsn = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox_deviceGS = new System.Windows.Forms.ComboBox();
            this.button_GetSerialDevice = new System.Windows.Forms.Button();
            this.button_ru = new System.Windows.Forms.Button();
            this.button_en = new System.Windows.Forms.Button();
            this.button_es = new System.Windows.Forms.Button();
            this.tabPage_info = new System.Windows.Forms.TabPage();
            this.label_InfoWR = new System.Windows.Forms.Label();
            this.panel_progressbase.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage_info.SuspendLayout();
            this.SuspendLayout();

            this.button_start.Location = new System.Drawing.Point(167, 1);
            this.button_start.Name = "button_start";
            this.button_start.Size = new System.Drawing.Size(95, 30);
            this.button_start.TabIndex = 1;
            this.button_start.Text = "Старт";
            this.button_start.UseVisualStyleBackColor = true;
            this.button_start.Click += new System.EventHandler(this.button_start_Click);

            this.label_info.AutoSize = true;
            this.label_info.Location = new System.Drawing.Point(36, 115);
            this.label_info.MaximumSize = new System.Drawing.Size(372, 0);
            this.label_info.Name = "label_info";
            this.label_info.Size = new System.Drawing.Size(0, 13);
            this.label_info.TabIndex = 4;

            this.panel_progressbase.BackColor = System.Drawing.Color.WhiteSmoke;
            this.panel_progressbase.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel_progressbase.Controls.Add(this.panel_progress);
            this.panel_progressbase.Location = new System.Drawing.Point(23, 175);
            this.panel_progressbase.Name = "panel_progressbase";
            this.panel_progressbase.Size = new System.Drawing.Size(377, 18);
            this.panel_progressbase.TabIndex = 5;

            this.panel_progress.BackColor = System.Drawing.Color.Black;
            this.panel_progress.Location = new System.Drawing.Point(0, 3);
            this.panel_progress.Name = "panel_progress";
            this.panel_progress.Size = new System.Drawing.Size(376, 10);
            this.panel_progress.TabIndex = 6;

            this.comboBox_comport.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_comport.FormattingEnabled = true;
            this.comboBox_comport.Location = new System.Drawing.Point(89, 6);
            this.comboBox_comport.Name = "comboBox_comport";
            this.comboBox_comport.Size = new System.Drawing.Size(72, 21);
            this.comboBox_comport.TabIndex = 6;
            this.comboBox_comport.Visible = false;

            this.checkBox_changecode.AutoSize = true;
            this.checkBox_changecode.Location = new System.Drawing.Point(357, 41);
            this.checkBox_changecode.Name = "checkBox_changecode";
            this.checkBox_changecode.Size = new System.Drawing.Size(38, 17);
            this.checkBox_changecode.TabIndex = 7;
            this.checkBox_changecode.Text = "05";
            this.checkBox_changecode.UseVisualStyleBackColor = true;
            this.checkBox_changecode.Visible = false;

            this.button_stop.Location = new System.Drawing.Point(267, 2);
            this.button_stop.Name = "button_stop";
            this.button_stop.Size = new System.Drawing.Size(96, 29);
            this.button_stop.TabIndex = 8;
            this.button_stop.Text = "Остановить";
            this.button_stop.UseVisualStyleBackColor = true;
            this.button_stop.Click += new System.EventHandler(this.button_stop_Click);

            this.comboBox_typedev.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_typedev.FormattingEnabled = true;
            this.comboBox_typedev.Items.AddRange(new object[] {
            "Оружие",
            "Повязка",
            "Радиобаза"});
            this.comboBox_typedev.Location = new System.Drawing.Point(22, 88);
            this.comboBox_typedev.Name = "comboBox_typedev";
            this.comboBox_typedev.Size = new System.Drawing.Size(162, 21);
            this.comboBox_typedev.TabIndex = 9;
            this.comboBox_typedev.Visible = false;
            this.comboBox_typedev.SelectedIndexChanged += new System.EventHandler(this.comboBox_typedev_SelectedIndexChanged);

            this.label_bigstep.AutoSize = true;
            this.label_bigstep.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label_bigstep.ForeColor = System.Drawing.Color.Black;
            this.label_bigstep.Location = new System.Drawing.Point(13, 6);
            this.label_bigstep.MaximumSize = new System.Drawing.Size(360, 0);
            this.label_bigstep.Name = "label_bigstep";
            this.label_bigstep.Size = new System.Drawing.Size(0, 15);
            this.label_bigstep.TabIndex = 10;

            this.button_tdsel.Location = new System.Drawing.Point(312, 88);
            this.button_tdsel.Name = "button_tdsel";
            this.button_tdsel.Size = new System.Drawing.Size(91, 23);
            this.button_tdsel.TabIndex = 11;
            this.button_tdsel.Text = "Продолжить";
            this.button_tdsel.UseVisualStyleBackColor = true;
            this.button_tdsel.Visible = false;
            this.button_tdsel.Click += new System.EventHandler(this.button_tdsel_Click);

            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label_bigstep);
            this.panel1.Location = new System.Drawing.Point(22, 33);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(381, 49);
            this.panel1.TabIndex = 12;

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 13;
            this.label1.Text = "COM-порт:";
            this.label1.Visible = false;

            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage_info);
            this.tabControl1.Location = new System.Drawing.Point(3, 2);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(420, 171);
            this.tabControl1.TabIndex = 14;
            this.tabControl1.Selected += new System.Windows.Forms.TabControlEventHandler(this.tabControl1_Selected);

            this.tabPage1.Controls.Add(this.comboBox_typepl);
            this.tabPage1.Controls.Add(this.comboBox_comport);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.button_start);
            this.tabPage1.Controls.Add(this.panel1);
            this.tabPage1.Controls.Add(this.label_info);
            this.tabPage1.Controls.Add(this.button_tdsel);
            this.tabPage1.Controls.Add(this.checkBox_changecode);
            this.tabPage1.Controls.Add(this.comboBox_typedev);
            this.tabPage1.Controls.Add(this.button_stop);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(412, 145);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Удалённая прошивка";
            this.tabPage1.UseVisualStyleBackColor = true;

            this.comboBox_typepl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_typepl.FormattingEnabled = true;
            this.comboBox_typepl.Items.AddRange(new object[] {
            "Старая плата",
            "Новая плата"});
            this.comboBox_typepl.Location = new System.Drawing.Point(190, 88);
            this.comboBox_typepl.Name = "comboBox_typepl";
            this.comboBox_typepl.Size = new System.Drawing.Size(116, 21);
            this.comboBox_typepl.TabIndex = 14;
            this.comboBox_typepl.Visible = false;

            this.tabPage2.Controls.Add(this.label_infopsn);
            this.tabPage2.Controls.Add(this.label2);
            this.tabPage2.Controls.Add(this.comboBox_deviceGS);
            this.tabPage2.Controls.Add(this.button_GetSerialDevice);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(412, 145);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Получение серийного номера";
            this.tabPage2.UseVisualStyleBackColor = true;

            this.label_infopsn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label_infopsn.Location = new System.Drawing.Point(6, 68);
            this.label_infopsn.Name = "label_infopsn";
            this.label_infopsn.Size = new System.Drawing.Size(400, 74);
            this.label_infopsn.TabIndex = 3;

            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(28, 14);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(109, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Данное устройство:";

            this.comboBox_deviceGS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_deviceGS.FormattingEnabled = true;
            this.comboBox_deviceGS.Items.AddRange(new object[] {
            "Оружие",
            "Повязка",
            "Радиобаза"});
            this.comboBox_deviceGS.Location = new System.Drawing.Point(143, 11);
            this.comboBox_deviceGS.Name = "comboBox_deviceGS";
            this.comboBox_deviceGS.Size = new System.Drawing.Size(121, 21);
            this.comboBox_deviceGS.TabIndex = 1;

            this.button_GetSerialDevice.Location = new System.Drawing.Point(143, 38);
            this.button_GetSerialDevice.Name = "button_GetSerialDevice";
            this.button_GetSerialDevice.Size = new System.Drawing.Size(109, 27);
            this.button_GetSerialDevice.TabIndex = 0;
            this.button_GetSerialDevice.Text = "Получить";
            this.button_GetSerialDevice.UseVisualStyleBackColor = true;
            this.button_GetSerialDevice.Click += new System.EventHandler(this.button_GetSerialDevice_Click);

            this.button_ru.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_ru.Location = new System.Drawing.Point(421, 56);
            this.button_ru.Name = "button_ru";
            this.button_ru.Size = new System.Drawing.Size(34, 23);
            this.button_ru.TabIndex = 14;
            this.button_ru.Text = "RU";
            this.button_ru.UseVisualStyleBackColor = true;
            this.button_ru.Click += new System.EventHandler(this.button_ru_Click);

            this.button_en.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_en.Location = new System.Drawing.Point(421, 83);
            this.button_en.Name = "button_en";
            this.button_en.Size = new System.Drawing.Size(34, 23);
            this.button_en.TabIndex = 15;
            this.button_en.Text = "EN";
            this.button_en.UseVisualStyleBackColor = true;
            this.button_en.Click += new System.EventHandler(this.button_en_Click);

            this.button_es.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_es.Location = new System.Drawing.Point(421, 110);
            this.button_es.Name = "button_es";
            this.button_es.Size = new System.Drawing.Size(34, 23);
            this.button_es.TabIndex = 16;
            this.button_es.Text = "ES";
            this.button_es.UseVisualStyleBackColor = true;
            this.button_es.Click += new System.EventHandler(this.button_es_Click);

            this.tabPage_info.Controls.Add(this.label_InfoWR);
            this.tabPage_info.Location = new System.Drawing.Point(4, 22);
            this.tabPage_info.Name = "tabPage_info";
            this.tabPage_info.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_info.Size = new System.Drawing.Size(412, 145);
            this.tabPage_info.TabIndex = 2;
            this.tabPage_info.Text = "Информация";
            this.tabPage_info.UseVisualStyleBackColor = true;

            this.label_InfoWR.AutoSize = true;
            this.label_InfoWR.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label_InfoWR.ForeColor = System.Drawing.Color.DarkSlateGray;
            this.label_InfoWR.Location = new System.Drawing.Point(30, 42);
            this.label_InfoWR.Name = "label_InfoWR";
            this.label_InfoWR.Size = new System.Drawing.Size(17, 16);
            this.label_InfoWR.TabIndex = 0;
            this.label_InfoWR.Text = "...";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(455, 202);
            this.Controls.Add(this.button_es);
            this.Controls.Add(this.button_en);
            this.Controls.Add(this.button_ru);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel_progressbase);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "FlashHex";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.panel_progressbase.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage_info.ResumeLayout(false);
            this.tabPage_info.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Applies the current LangConf. When its table loaded (trueload 1) it highlights the
        /// active language button, retitles the controls and fills glob_langconf from table keys;
        /// otherwise it fills glob_langconf with built-in Russian strings and leaves control texts
        /// as set by InitializeComponent.
        /// </summary>
        private void ReloadLangMainForm()
        {
            if (LangConf.trueload == 1)
            {
                // A language code other than ru, en or es leaves all three buttons in their
                // previous colors but still loads the texts below.
                switch (LangConf.lang)
                {
                    case "ru":
                        button_ru.BackColor = System.Drawing.Color.DarkBlue;
                        button_ru.ForeColor = System.Drawing.Color.WhiteSmoke;
                        button_en.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_en.ForeColor = System.Drawing.Color.DarkBlue;
                        button_es.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_es.ForeColor = System.Drawing.Color.DarkBlue;
                        break;
                    case "en":
                        button_en.BackColor = System.Drawing.Color.DarkBlue;
                        button_en.ForeColor = System.Drawing.Color.WhiteSmoke;
                        button_ru.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_ru.ForeColor = System.Drawing.Color.DarkBlue;
                        button_es.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_es.ForeColor = System.Drawing.Color.DarkBlue;
                        break;
                    case "es":
                        button_es.BackColor = System.Drawing.Color.DarkBlue;
                        button_es.ForeColor = System.Drawing.Color.WhiteSmoke;
                        button_en.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_en.ForeColor = System.Drawing.Color.DarkBlue;
                        button_ru.BackColor = System.Drawing.Color.WhiteSmoke;
                        button_ru.ForeColor = System.Drawing.Color.DarkBlue;
                        break;
                }

                this.tabPage1.Text = LangConf.LanguageBase["tabPage1"] as string;
                this.tabPage2.Text = LangConf.LanguageBase["tabPage2"] as string;
                this.label1.Text = LangConf.LanguageBase["label1"] as string;
                this.button_start.Text = LangConf.LanguageBase["button_start"] as string;
                this.button_stop.Text = LangConf.LanguageBase["button_stop"] as string;
                this.button_tdsel.Text = LangConf.LanguageBase["button_tdsel"] as string;
                this.label2.Text = LangConf.LanguageBase["label2"] as string;
                this.label1.Text = LangConf.LanguageBase["label1"] as string;
                // Rebuilding the items also clears any choice already made on the serial tab, so
                // button_GetSerialDevice_Click will ask for a new one.
                this.comboBox_deviceGS.Items.Clear();
                this.comboBox_deviceGS.Items.Add(LangConf.LanguageBase["comboBox_deviceGS1"] as string);
                this.comboBox_deviceGS.Items.Add(LangConf.LanguageBase["comboBox_deviceGS2"] as string);
                this.comboBox_deviceGS.Items.Add(LangConf.LanguageBase["comboBox_deviceGS3"] as string);
                this.button_GetSerialDevice.Text = LangConf.LanguageBase["button_GetSerialDevice"] as string;
                this.tabPage_info.Text = LangConf.LanguageBase["tabPage3"] as string;

                // Slots 0 to 6 and 11 to 33 use the glob_langconf key with the same number; the
                // device names in slots 7 to 10 reuse the serial tab's list keys.
                glob_langconf[0] = LangConf.LanguageBase["glob_langconf0"] as string;
                glob_langconf[1] = LangConf.LanguageBase["glob_langconf1"] as string;
                glob_langconf[2] = LangConf.LanguageBase["glob_langconf2"] as string;
                glob_langconf[3] = LangConf.LanguageBase["glob_langconf3"] as string;
                glob_langconf[4] = LangConf.LanguageBase["glob_langconf4"] as string;
                glob_langconf[5] = LangConf.LanguageBase["glob_langconf5"] as string;
                glob_langconf[6] = LangConf.LanguageBase["glob_langconf6"] as string;
                glob_langconf[7] = LangConf.LanguageBase["comboBox_deviceGS1"] as string;
                glob_langconf[8] = LangConf.LanguageBase["comboBox_deviceGS2"] as string;
                glob_langconf[9] = LangConf.LanguageBase["comboBox_deviceGS3"] as string;
                glob_langconf[10] = LangConf.LanguageBase["comboBox_deviceGS4"] as string;
                glob_langconf[11] = LangConf.LanguageBase["glob_langconf11"] as string;
                glob_langconf[12] = LangConf.LanguageBase["glob_langconf12"] as string;
                glob_langconf[13] = LangConf.LanguageBase["glob_langconf13"] as string;
                glob_langconf[14] = LangConf.LanguageBase["glob_langconf14"] as string;
                glob_langconf[15] = LangConf.LanguageBase["glob_langconf15"] as string;
                glob_langconf[16] = LangConf.LanguageBase["glob_langconf16"] as string;
                glob_langconf[17] = LangConf.LanguageBase["glob_langconf17"] as string;
                glob_langconf[18] = LangConf.LanguageBase["glob_langconf18"] as string;
                glob_langconf[19] = LangConf.LanguageBase["glob_langconf19"] as string;
                glob_langconf[20] = LangConf.LanguageBase["glob_langconf20"] as string;
                glob_langconf[21] = LangConf.LanguageBase["glob_langconf21"] as string;
                glob_langconf[22] = LangConf.LanguageBase["glob_langconf22"] as string;
                glob_langconf[23] = LangConf.LanguageBase["glob_langconf23"] as string;
                glob_langconf[24] = LangConf.LanguageBase["glob_langconf24"] as string;
                glob_langconf[25] = LangConf.LanguageBase["glob_langconf25"] as string;
                glob_langconf[26] = LangConf.LanguageBase["glob_langconf26"] as string;
                glob_langconf[27] = LangConf.LanguageBase["glob_langconf27"] as string;
                glob_langconf[28] = LangConf.LanguageBase["glob_langconf28"] as string;
                glob_langconf[29] = LangConf.LanguageBase["glob_langconf29"] as string;
                glob_langconf[30] = LangConf.LanguageBase["glob_langconf30"] as string;
                glob_langconf[31] = LangConf.LanguageBase["glob_langconf31"] as string;
                glob_langconf[32] = LangConf.LanguageBase["glob_langconf32"] as string;
                glob_langconf[33] = LangConf.LanguageBase["glob_langconf33"] as string;
                // From here on slot and key number differ: 34 and 35 take named device keys, and
                // slots 36 to 39 come from keys glob_langconf34 to glob_langconf37.
                glob_langconf[34] = LangConf.LanguageBase["retrans"] as string;
                glob_langconf[35] = LangConf.LanguageBase["regeneration_unit"] as string;
                glob_langconf[36] = LangConf.LanguageBase["glob_langconf34"] as string;
                glob_langconf[37] = LangConf.LanguageBase["glob_langconf35"] as string;
                glob_langconf[38] = LangConf.LanguageBase["glob_langconf36"] as string;
                glob_langconf[39] = LangConf.LanguageBase["glob_langconf37"] as string;
            }
            else
            {
                // Fallback texts in the same slot order as the table branch, so ShowInfo and
                // GetInfoWrTr can index glob_langconf the same way either way.
                glob_langconf[0] = "Поиск программатора";
                glob_langconf[1] = "Программатор не найден";
                glob_langconf[2] = "Программатор найден";
                glob_langconf[3] = "Загрузка с сервера...";
                glob_langconf[4] = "Начало отправки...";
                glob_langconf[5] = "Запрос на чтение данных увенчался неудачей";
                glob_langconf[6] = ". Остановлено не успешно или не остановлено";
                glob_langconf[7] = "Оружие";
                glob_langconf[8] = "Повязка";
                glob_langconf[9] = "Радиобаза";
                glob_langconf[10] = "Контрольная точка";
                glob_langconf[11] = "Прошивается устройство с SN ";
                glob_langconf[12] = ". Прогресс: ";
                glob_langconf[13] = "  ; Осталось секунд - ";
                glob_langconf[14] = " (больше ";
                glob_langconf[15] = " минут); Прошло: ";
                glob_langconf[16] = " cек.";
                glob_langconf[17] = "Успешно завершено";
                glob_langconf[18] = "Ошибка загрузки с сервера";
                glob_langconf[19] = ". Остановлено не успешно или не остановлено";
                glob_langconf[20] = "Остановлено";
                glob_langconf[21] = "Серийный номер прошиваемого устройства не получен";
                glob_langconf[22] = "Программатор деактивирован (прошивка невозможна)";
                glob_langconf[23] = "Ошибка получения данных. Проверьте подключение к Интернету";
                glob_langconf[24] = "Прошиваемое устройство не готово для записи. Ошибка!";
                glob_langconf[25] = "Процесс прерван, но устройство не остановлено или остановлено некорректно.";
                glob_langconf[26] = "Ошибка записи.";
                glob_langconf[27] = "Шаг 0. Инициализация...";
                glob_langconf[28] = "Шаг 1. Сбор информации...";
                glob_langconf[29] = "Шаг 2. Выбор типа прошиваемого устройства...";
                glob_langconf[30] = "Шаг 3. Подготовка к записи...";
                glob_langconf[31] = "Шаг 3. Подготовка к записи... НЕ ПРОИЗВОДИТЕ НИКАКИХ ДЕЙСТВИЙ!";
                glob_langconf[32] = "Шаг 4. Запись...";
                glob_langconf[33] = "Некорректный конец записи";
                glob_langconf[34] = "Ретранслятор";
                glob_langconf[35] = "Модуль регенерации";
                glob_langconf[36] = "Прошивка";
                glob_langconf[37] = "Запас прошивок";
                glob_langconf[38] = "Запас запросов серийного номера";
                glob_langconf[39] = "Ошибка получения информации";
            }

        }

        /// <summary>
        /// Runs on the UI thread through Invoke and adjusts the step-dependent controls from
        /// bigstep, step3_state, serial_dev and stopping; the worker and StopProcess call it at
        /// each stage change.
        /// </summary>
        private void StepManipul()
        {
            // Slots 0 and 1 hold the two stop-button texts, slots 2 to 8 the device names offered
            // in step 2; the same keys as the table branch are used in the fallback branch.
            string[] maslang = new string[10];
            if (LangConf.trueload == 1)
            {
                maslang[0] = LangConf.LanguageBase["button_stop"] as string;
                maslang[1] = LangConf.LanguageBase["button_stop2"] as string;
                maslang[2] = LangConf.LanguageBase["comboBox_deviceGS1"] as string;
                maslang[3] = LangConf.LanguageBase["comboBox_deviceGS2"] as string;
                maslang[4] = LangConf.LanguageBase["comboBox_deviceGS3"] as string;
                maslang[5] = LangConf.LanguageBase["comboBox_deviceGS4"] as string;
                maslang[6] = LangConf.LanguageBase["retrans"] as string;
                maslang[7] = LangConf.LanguageBase["regeneration_unit"] as string;
                maslang[8] = LangConf.LanguageBase["radiobomb"] as string;
            }
            else
            {
                maslang[0] = "Остановить";
                maslang[1] = "Остановка...";
                maslang[2] = "Оружие";
                maslang[3] = "Повязка";
                maslang[4] = "Радиобаза";
                maslang[5] = "Контрольная точка";
                maslang[6] = "Ретранслятор";
                maslang[7] = "Модуль регенерации";
                maslang[8] = "Радиобомба";
            }

            switch (bigstep)
            {
                // Idle: hides the step-2 controls and puts back the normal stop-button text.
                case -1:
                    comboBox_typedev.Visible = false;
                    button_tdsel.Visible = false;
                    comboBox_typepl.Visible = false;
                    button_stop.Text = maslang[0];
                    break;
                case 2:
                    // 65793 equals 0x00010101, the serial BaseProcess2 leaves unremapped; only the
                    // selection changes here and the current items are kept.
                    if (serial_dev == 65793)
                    {
                        comboBox_typedev.SelectedIndex = 2;
                    }
                    else if (serial_dev >= 7340032)
                    {
                        // Serials from 7340032 (0x700000) up get a list that starts with the
                        // armband entry and has no weapon entry; BaseProcess2 adds 1 to every
                        // index for these serials.
                        comboBox_typedev.Items.Clear();
                        comboBox_typedev.Items.Add(maslang[3]);
                        comboBox_typedev.Items.Add(maslang[4]);
                        comboBox_typedev.Items.Add(maslang[5]);
                        comboBox_typedev.Items.Add(maslang[6]);
                        comboBox_typedev.Items.Add(maslang[7]);
                        comboBox_typedev.Items.Add(maslang[8]);
                        // Setting SelectedIndex raises SelectedIndexChanged, which fills
                        // comboBox_typepl for the first entry before the controls are shown.
                        comboBox_typedev.SelectedIndex = 0;
                    }
                    else
                    {
                        // Lower serials get the weapon entry first and no armband; BaseProcess2
                        // keeps index 0 and adds 1 to the others, so both lists map onto the same
                        // type codes.
                        comboBox_typedev.Items.Clear();
                        comboBox_typedev.Items.Add(maslang[2]);
                        comboBox_typedev.Items.Add(maslang[4]);
                        comboBox_typedev.Items.Add(maslang[5]);
                        comboBox_typedev.Items.Add(maslang[6]);
                        comboBox_typedev.Items.Add(maslang[7]);
                        comboBox_typedev.Items.Add(maslang[8]);
                        comboBox_typedev.SelectedIndex = 0;
                    }
                    // Making the list, board choice and continue button visible is what lets the
                    // user end the worker's wait.
                    comboBox_typedev.Visible = true;
                    comboBox_typepl.Visible = true;
                    button_tdsel.Visible = true;
                    break;
                case 3:
                    comboBox_typedev.Visible = false;
                    comboBox_typepl.Visible = false;
                    button_tdsel.Visible = false;
                    // During preparation the stop button is disabled and the step label turns red;
                    // otherwise step 3 keeps the button usable.
                    if (step3_state == 1)
                    {
                        button_stop.Enabled = false;
                        label_bigstep.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        button_stop.Enabled = true;
                        label_bigstep.ForeColor = System.Drawing.Color.Black;
                    }
                    break;
                // Writing re-enables the stop button after the preparation phase disabled it.
                case 4:
                    button_stop.Enabled = true;
                    label_bigstep.ForeColor = System.Drawing.Color.Black;
                    break;
                default:
                    label_bigstep.ForeColor = System.Drawing.Color.Black;
                    break;
            }

            // Checked after the switch so the "stopping" text wins over case -1, which resets the
            // text.
            if (stopping == 1)
            {
                button_stop.Text = maslang[1];
            }
        }

        /// <summary>
        /// Rebuilds both status labels from state and bigstep; runs on the UI thread through Invoke
        /// from whichever thread changed the fields.
        /// </summary>
        private void ShowInfo()
        {
            // Speed is packets done per elapsed second; e.g. 30 of 90 frames in 15 s gives 2 per
            // second and an estimate of (90 - 30) / 2 = 30 seconds left.
            TimeSpan elapsed = DateTime.Now - start;

            double secf = elapsed.TotalSeconds;
            double speed = stateetap / secf;
            // With no packet confirmed yet the speed is 0 and the previous estimate is kept rather
            // than dividing by zero.
            if (speed > 0)
            {
                prognozsec = (int)((maxetap - stateetap) / speed);
            }
            string mes = "";
            switch (state)
            {
                case -1:
                    mes = "";
                    break;
                case 0:
                    mes = glob_langconf[0];
                    break;
                case 1:
                    mes = glob_langconf[1];
                    break;
                case 2:
                    mes = glob_langconf[2];
                    break;
                case 3:
                    mes = glob_langconf[3];
                    break;
                case 4:
                    mes = glob_langconf[4];
                    break;
                // Error states that follow an OprosToStop call get the "not stopped" suffix when
                // that call failed.
                case 5:
                    mes = glob_langconf[5];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 6:
                    string typed="";
                    // type_device already holds the remapped code here, so codes 0 to 5 pick a
                    // name and any other code leaves the name empty.
                    switch (type_device)
                    {
                        case 0:
                            typed = glob_langconf[7];
                            break;
                        case 1:
                            typed = glob_langconf[8];
                            break;
                        case 2:
                            typed = glob_langconf[9];
                            break;
                        case 3:
                            typed = glob_langconf[10];
                            break;
                        case 4:
                            typed = glob_langconf[34];
                            break;
                        case 5:
                            typed = glob_langconf[35];
                            break;
                    }

                    // With 30 of 90 frames done and 30 s left the text shows 33.33 %, 30 seconds
                    // and "more than 0" minutes, since prognozsec / 60 is integer division;
                    // elapsed time is rounded to whole seconds.
                    mes = glob_langconf[11] + serial_dev.ToString() + " (" + typed + ")" + glob_langconf[12] + Math.Round(((100.0 * stateetap) / maxetap),2) + "%" +
                        glob_langconf[13] + prognozsec.ToString() + glob_langconf[14] + (prognozsec / 60).ToString() + glob_langconf[15] + Math.Round(secf) + glob_langconf[16];
                    break;
                case 7:
                    mes = glob_langconf[17];
                    break;
                case 8:
                    mes = glob_langconf[18];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 9:
                    mes = glob_langconf[20];
                    break;
                case 10:
                    mes = glob_langconf[21];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 11:
                    mes = glob_langconf[22];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 12:
                    mes = glob_langconf[23];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 13:
                    mes = glob_langconf[33];
                    break;
                case 14:
                    mes = glob_langconf[24];
                    if (stopstate == -1)
                    {
                        mes += glob_langconf[6];
                    }
                    break;
                case 15:
                    mes = glob_langconf[25];
                    break;
                case 16:
                    mes = glob_langconf[26];
                    break;
            }
            // Step text comes from bigstep alone, independent of the state message above.
            string mes2 = "";
            switch (bigstep)
            {
                case -1: mes2 = "";
                    break;
                case 0: mes2 = glob_langconf[27];
                    break;
                case 1: mes2 = glob_langconf[28];
                    break;
                case 2: mes2 = glob_langconf[29];
                    break;
                case 3:
                    // Step 3 has two texts: the warning variant is used while step3_state is 1,
                    // matching the red color StepManipul sets.
                    if (step3_state == 0) { mes2 = glob_langconf[30]; } else { mes2 = glob_langconf[31]; }
                    break;
                case 4: mes2 = glob_langconf[32];
                    break;
                default: mes2 = "";
                    break;
            }
            // Both labels are written together, so one Invoke of this delegate refreshes step and
            // state at once.
            label_bigstep.Text = mes2;
            label_info.Text = mes;                       
        }

        /// <summary>
        /// Start and the serial tab's button are enabled or disabled together, so a serial request
        /// cannot start from the UI while a flash runs.
        /// </summary>
        public void EnableButton()
        {
            if (is_enable == 1)
            {
                button_start.Enabled = true;
            }
            else
            {
                button_start.Enabled = false;
            }
            button_GetSerialDevice.Enabled = button_start.Enabled;
        }

        public void ShowProgress()
        {
            // Width is the base width times the confirmed fraction; e.g. a 377-pixel base with 30
            // of 90 frames gives (int)125.67 = 125 pixels.
            panel_progress.Width = (int)(panel_progressbase.Width * (((double)stateetap) / maxetap));
        }

        /// <summary>
        /// Flashes from a local HEX file named 1.hex in the working directory: finds the
        /// programmer, turns data records into 14-byte packets, regroups them with
        /// ConvertMasBigPacket, writes a text dump of the packets to on.txt and sends the frames
        /// with AllPacketsOnDevice.
        /// </summary>
        public void BaseProcess()
        {
            state = 0;
            label_info.Invoke(MethodShowInfo);
            panel_progress.Invoke(MethodProgress);
            int resf = -1;
            // The argument-less FindTranslator call is the all-port search in this flow.
            if (comport_number == -1)
            {
                resf = CurrTr.FindTranslator();
            }
            else
            {
                resf = CurrTr.FindTranslator(comport_number);
            }
            if (resf < 0)
            {
                state = 1;
                label_info.Invoke(MethodShowInfo);
                return;
            }
            state = 2;
            label_info.Invoke(MethodShowInfo);
            typecurrproc = 1;
            //----------------------------------
            state = 3;
            label_info.Invoke(MethodShowInfo);
            // ReadAllLines resolves the name against the current directory and throws if the file
            // is absent; nothing here catches that.
            string[] mas = System.IO.File.ReadAllLines("1.hex");
            int key_adress = 0;
            int key_offset = 0;
            ArrayList MasPacket = new ArrayList();
            int key_seqnumber = 0;
            int key_setextlinadr = 0;


            //парсинг файла
            for (int i = 0; i < mas.Length; i++)
            {
                string thisline = mas[i];
                // Lines whose first character is not ':' are skipped.
                if (thisline[0] != ':')
                {
                    continue;
                }
                //получаем данные
                string bytec_str = thisline.Substring(1, 2);
                // Fields follow the HEX record layout: byte count at character 1, 16-bit address
                // at 3 and 5, record type at 7, data from 9 and a two-character checksum at the
                // end.
                byte bytec = Convert.ToByte(bytec_str, 16);
                int sizeDataForm = bytec;

                string offset_str = thisline.Substring(3, 2);
                string offset2_str = thisline.Substring(5, 2);
                byte offsetb = Convert.ToByte(offset_str, 16);
                byte offset2b = Convert.ToByte(offset2_str, 16);
                string recordtype_str = thisline.Substring(7, 2);
                byte recordtype = Convert.ToByte(recordtype_str, 16);

                // Bytes are passed low first, so on a little-endian machine the result is the
                // address as written, e.g. "1A2B" gives 0x1A2B; addresses from 0x8000 come out
                // negative, but GetBytes below still yields the same two low bytes.
                key_adress = BitConverter.ToInt16(new byte[2] { offset2b, offsetb }, 0);
                key_offset = key_adress;

                switch (recordtype)
                {
                    case 0:         //Пакет данных
                        {
                            // The record's checksum characters are cut off here, so a data index
                            // past the declared data runs off the end of datastr.
                            string datastr = thisline.Substring(0, thisline.Length - 2); //вычленили строку данных

                            // Each pass takes 4 data bytes; a 10-byte record gives packets at j =
                            // 0, 4 and 8, and the last one carries bytes 8 and 9 plus two 0xFF
                            // fillers because Substring throws for positions past the end.
                            for (int j = 0; j < sizeDataForm; j += 4) //-- окрываем цикл вычленения данных из строки и формировки TPacket;
                            {
                                //формирование пакетов для одного устройства
                                byte[] mp = new byte[14];
                                // Layout: header 1B 53, two zero bytes, kind byte, address high
                                // and low, four data bytes, CalcCrc result, trailer 1B 45;
                                // ConvertMasBigPacket later reads bytes 4 to 10 of it.
                                mp[0] = 0x1b;
                                mp[1] = 0x53;
                                mp[2] = 0x00;
                                mp[3] = 0x00;

                                // After any type-4 record every later packet is marked 0x05;
                                // ConvertMasBigPacket drops those, so only data before the first
                                // type-4 record is sent.
                                if (key_setextlinadr == 1)
                                {
                                    mp[4] = 0x05;
                                }
                                else
                                {
                                    mp[4] = 0x04;
                                }

                                // key_offset starts at the record address and advances by 4 per
                                // packet, so each packet carries its own start address.
                                byte[] offset_bytes = BitConverter.GetBytes(key_offset);
                                mp[5] = offset_bytes[1];
                                mp[6] = offset_bytes[0];

                                string databyte_str = "";
                                try
                                {
                                    // Each data byte is read from its own two characters, so a
                                    // single bad pair turns into 0xFF without affecting its
                                    // neighbours.
                                    databyte_str = datastr.Substring(9 + j * 2, 2);
                                    mp[7] = Convert.ToByte(databyte_str, 16);
                                }
                                catch (Exception)
                                {
                                    mp[7] = 0xff;
                                }

                                try
                                {
                                    databyte_str = datastr.Substring(9 + j * 2 + 2, 2);
                                    mp[8] = Convert.ToByte(databyte_str, 16);
                                }
                                catch (Exception)
                                {
                                    mp[8] = 0xff;
                                }

                                try
                                {
                                    databyte_str = datastr.Substring(9 + j * 2 + 4, 2);
                                    mp[9] = Convert.ToByte(databyte_str, 16);
                                }
                                catch (Exception)
                                {
                                    mp[9] = 0xff;
                                }

                                try
                                {
                                    databyte_str = datastr.Substring(9 + j * 2 + 6, 2);
                                    mp[10] = Convert.ToByte(databyte_str, 16);
                                }
                                catch (Exception)
                                {
                                    mp[10] = 0xff;
                                }

                                // CalcCrc is called with start 2 and third argument 9 on the
                                // packet being built; the result sits between data and trailer.
                                mp[11] = CurrTr.CalcCrc(mp, 2, 9);

                                mp[12] = 0x1b;
                                mp[13] = 0x45;

                                key_seqnumber++;
                                key_offset += 4;

                                MasPacket.Add(mp); //запись сформированных пакетов для одного устр-ва
                            }//-- закрываем цикл вычленения данных из строки и формировки TPacket;

                        }//Пакет данных
                        break;
                    // Type-4 records only set the flag; their own contents are not read, and other
                    // record types are ignored.
                    case 4:
                        key_setextlinadr = 1;
                        break;

                }

            }//парсинг файла
            // ConvertMasBigPacket removes the 0x05 packets from this same list object, so the dump
            // below already lacks them.
            ArrayList MasBigPackets = ConvertMasBigPacket(MasPacket);
//конвертация в большие пакеты
            string[] masforwr = new string[MasPacket.Count];
            for (int i = 0; i < MasPacket.Count; i++)
            {
                byte[] thisp = MasPacket[i] as byte[];
                for (int j = 0; j < thisp.Length; j++)
                {
                    // ToString("X") does not pad, so 0x05 is written as "5" and entries in a line
                    // can differ in width.
                    masforwr[i] += thisp[j].ToString("X") + " ";
                }
            }
            System.IO.File.WriteAllLines("on.txt", masforwr);

            typecurrproc = 2;
            state = 4;
            label_info.Invoke(MethodShowInfo);
            // Frames go out through the two-parameter overload, the same writer used by
            // BaseProcess2.
            AllPacketsOnDevice(MasBigPackets, 1);
        }

        //конвертация в большие пакеты
        public ArrayList ConvertMasBigPacket(ArrayList MasPacket)
        {
            // Packs 14-byte packets into frames of up to 250 entries of 6 bytes each (address
            // high, address low, four data bytes), after removing every packet marked 0x05 from
            // the caller's list.
            ArrayList MasBigPackets = new ArrayList();
            for (int i = 0; i < MasPacket.Count; i++)
            {
                byte[] thisp = MasPacket[i] as byte[];
                // i is stepped back after RemoveAt so the packet that moved into slot i is
                // examined too.
                if (thisp[4] == 0x05)
                {
                    MasPacket.RemoveAt(i);
                    i--;
                }
            }

            // At most 250 entries per frame, so a full frame is 9 + 1500 = 1509 bytes.
            int maxcountdata = 250;
            int numseq = 1;
            // Rounding-up division gives the frame count; 600 packets give (600 + 249) / 250 = 3
            // frames of 250, 250 and 100 entries.
            for (int i = 0; i < (MasPacket.Count + maxcountdata - 1) / maxcountdata; i++)
            {
                int maxpointmas = 0;
                // Only the last frame can be short; when Count is an exact multiple of 250 this
                // branch never runs and every frame is full.
                if (i == (MasPacket.Count / maxcountdata))
                {
                    maxpointmas = MasPacket.Count;
                }
                else
                {
                    maxpointmas = (i + 1) * maxcountdata;
                }
                // Length is 9 + 6n: 8 header bytes, n six-byte entries and one check byte; the
                // size field is the length minus 2, e.g. 250 entries give size 1507 = 0x05E3.
                byte[] nextBigPack = new byte[9 + 6 * (maxpointmas - i * maxcountdata)];
                int sizeb = 7 + 6 * (maxpointmas - i * maxcountdata);
                nextBigPack[0] = 0x1b;
                nextBigPack[1] = 0x53;

                byte[] sb = BitConverter.GetBytes(sizeb);
                // Size is stored high byte first; only its low 16 bits are sent, which is enough
                // for 250 entries.
                nextBigPack[2] = sb[1];
                nextBigPack[3] = sb[0];
                nextBigPack[4] = 0x00;
                nextBigPack[5] = 0x00;
                // The frame's kind byte is taken from is_changecode, not from the kind byte of the
                // packets it carries.
                if (is_changecode == 0)
                {
                    nextBigPack[6] = 0x04;
                }
                else
                {
                    nextBigPack[6] = 0x05;
                }

                numseq = i + 1;
                // Sequence numbers run from 1 to 255 and then restart at 1: the 256th frame gets
                // 256 - 255 = 1. OprosBigPacket expects the reply to echo this byte.
                if (numseq > 255)
                {
                    numseq -= 255;
                }
                nextBigPack[7] = ((byte)numseq);

                int pointmasnew = 0;
                for (int q = i * maxcountdata; q < maxpointmas; q++)
                {
                    //загрузка данных из предвариональных пакетов
                    byte[] mp = MasPacket[q] as byte[];

                    nextBigPack[8 + pointmasnew] = mp[5];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[6];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[7];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[8];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[9];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[10];
                    pointmasnew++;
                }
                // The check byte covers from index 2 up to the last entry byte and goes in the
                // final slot.
                nextBigPack[8 + pointmasnew] = CurrTr.CalcCrc(nextBigPack, 2, 8 + pointmasnew - 1);

                MasBigPackets.Add(nextBigPack);
            }
            return MasBigPackets;
        }
        //конвертация в большие пакеты

        /// <summary>
        /// Дождаться квитанции на пакет. Максимум 5 раз
        /// </summary>
        /// <param name="datar">Пакет, который необходимо отправить</param>
        /// <returns></returns>
        public int OprosOnePacket(byte[] datar)
        {
            // Echo handshake for 14-byte packets: send, read with Opros_From, and accept the reply
            // if, after any leading 0xFF bytes, it repeats datar byte for byte; up to 5 sends,
            // returning 1 on a match and -1 otherwise.
            int is_ok = 0; //Признак, что и науокие попытки чтения ответа не увенчались успехом
            for (int k = 0; k < 5; k++)
            {
                // countp counts sends for the current packet; the writers reset it before each
                // packet.
                countp++;
                CurrTr.Opros_to(datar); //функция отправки данных

                byte[] reply;
                // A null reply counts as a timeout and as a failed attempt.
                reply = CurrTr.Opros_From();
              
                int matched = 0;
                int is_first = 1;
                int is_match = 1;

                //функция проверки всего пришедшего
                if (reply != null)
                {
                    int skipped = 0;
                    for (int lj = 0; lj < datar.Length; lj++)
                    {
                        // Leading 0xFF bytes are skipped but still use loop steps, so with k of
                        // them only the first datar.Length - k bytes are compared; e.g. two 0xFF
                        // before a 14-byte echo means 12 bytes are checked.
                        if (reply[lj] == 0xff && is_first == 1)
                        {
                            skipped++;
                            continue;
                        }
                        if (reply[matched + skipped] != datar[matched])
                        {
                            is_match = 0;
                            break;
                        }
                        matched++;
                        is_first = 0;
                    }
                }
                else
                {
                    // counttmz grows once per null read, across all packets.
                    counttmz++;
                    is_match = 0;
                }

                if (is_match == 1)   //если прочитали нормальный пакет, то останавливаем попытки
                {
                    is_ok = 1;
                    break;
                }
            }//цикл считывания ответа на пакет

            if (is_ok == 0)   //если прочитали неправильный пакет (бред или сам пакет не отправился)
            {
                return -1;
            }
            return 1;
        }

        public int OprosOnePacket(byte[] datar, int count_c)
        {
            // Handshake for 16-byte control packets: reads with Opros_FromStart, tries count_c
            // times, and expects the reply to repeat datar without its two size bytes; returns 1
            // or -1.
            int is_ok = 0; //Признак, что и науокие попытки чтения ответа не увенчались успехом
            for (int k = 0; k < count_c; k++)
            {
                countp++;
                CurrTr.Opros_to(datar);                     //функция отправки БОЛЬШОГО пакета данных в большом пакете - в конце время задержки

                byte[] reply;
                // This read differs from the one used by the 5-try overload; callers pick the
                // overload by passing a count.
                reply = CurrTr.Opros_FromStart();           //читаем ответ на пакет
              
                int matched = 0;                            //следующий бай за данными, которые надо проверить
                int is_first = 1;
                int is_match = 1;                           //сообщает об успешной проверки всего пакета



                if (reply != null)
                {
                    int skipped = 0;
                    for (int lj = 0; lj < datar.Length; lj++)
                    {
                        if (reply[lj] == 0xff && is_first == 1)
                        {
                            skipped++;
                            continue;
                        }
                        // The first two reply bytes are compared with datar[0] and datar[1]; after
                        // that reply byte m must match datar[m + 2], skipping size bytes 2 and 3.
                        // For the start packet 1B 53 00 0E 00 00 03 ... the expected reply is 1B
                        // 53 00 00 03 ...
                        if (matched < 2)
                        {
                            if (reply[matched + skipped] != datar[matched])
                            {
                                is_match = 0;
                                break;
                            }
                        }
                        else
                        {
                            // Comparison stops once datar is used up, so a 16-byte packet checks
                            // at most 14 reply bytes.
                            if (matched + 2 >= datar.Length)
                            {
                                break;
                            }
                            if (reply[matched + skipped] != datar[matched + 2])
                            {
                                is_match = 0;
                                break;
                            }
                        }
                        matched++;
                        is_first = 0;
                    }
                }
                else
                {
                    counttmz++;
                    is_match = 0;
                }


                if (is_match == 1)   //если прочитали нормальный пакет, то останавливаем попытки
                {
                    is_ok = 1;
                    break;
                }
            }//цикл считывания ответа на пакет

            if (is_ok == 0)   //если прочитали неправильный пакет (бред или сам пакет не отправился)
            {
                return -1;
            }
            return 1;
        }
        //БОЛЬШОЙ  пакет данных
        /// <summary>
        /// Дождаться квитанции на большой пакет
        /// </summary>
        /// <param name="masbytes">Пакет, который необходимо отправить</param>
        /// <param name="count_c">Количество попыток на получение квитанции на пакет</param>
        /// <returns></returns>
        public int OprosBigPacket(byte[] masbytes, int count_c)
        {
            // Sends one frame and waits for a short acknowledgement: after leading 0xFF bytes the
            // reply must start 1B 53 00 00 04 followed by the frame's sequence byte masbytes[7].
            // Tries up to count_c times and returns 1, -1, or -3 when a stop was requested.
            int is_ok = 0; //Признак, что и науокие попытки чтения ответа не увенчались успехом
            for (int k = 0; k < count_c; k++)
            {
                countp++;
                CurrTr.Opros_to(masbytes);                     //функция отправки БОЛЬШОГО пакета данных в большом пакете - в конце время задержки
                byte[] reply;
                reply = CurrTr.Opros_FromBigPack();            //читаем ответ на пакет
                
                // Checked right after the blocking read, so a stop request ends the attempts
                // before another resend; setting 2 ends StopProcess's wait loop.
                if (stopping == 1)
                {
                    stopping = 2;
                    return -3;
                }
                int is_first = 1;
                int is_match = 1;                              //сообщает об успешной проверки всего пакета

                //функция проверки всего пришедшего
                if (reply != null)
                {
                    int skipped = 0;
                    // Unlike the echo handshakes this loop walks the reply, not the sent frame,
                    // because the acknowledgement is shorter than the frame.
                    for (int lj = 0; lj < reply.Length; lj++)
                    {
                        if (reply[lj] == 0xff && is_first == 1)
                        {
                            skipped++;
                            continue;
                        }
                        // Only the first non-0xFF position is examined: the loop either accepts
                        // there or marks a mismatch and leaves.
                        if (reply[skipped] == 0x1B && reply[skipped + 1] == 0x53 && reply[skipped + 2] == 0x00 && reply[skipped + 3] == 0x00 && reply[skipped + 4] == 0x04 && reply[skipped + 5] == masbytes[7])
                        {
                            break;
                        }
                        is_match = 0;
                        break;

                    }

                }
                else
                {
                    counttmz++;
                    is_match = 0;
                }


                if (is_match == 1)   //если прочитали нормальный пакет, то останавливаем попытки
                {
                    is_ok = 1;
                    break;
                }
            }//цикл считывания ответа на пакет

            if (is_ok == 0)   //если прочитали неправильный пакет (бред или сам пакет не отправился)
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Написать все имеющиеся пакеты в устройство
        /// </summary>
        /// <param name="MasPackets">Пакеты</param>
        /// <returns></returns>
        public int AllPacketsOnDevice(ArrayList MasPackets)
        {
            // Pauses and empties both port buffers so stale bytes are not taken as the reply to
            // the start packet.
            Thread.Sleep(300);
            CurrTr.ComPort.DiscardInBuffer();
            CurrTr.ComPort.DiscardOutBuffer();
            //ВСПОМОГАТЕЛЬНЫЙ НАЧАЛЬНЫЙ ПАКЕТ
            byte[] startpack = new byte[14];
            // Start packet kind 0x03 in the same 14-byte shape as the data packets with an
            // all-zero payload, sent with two single-try handshakes.
            startpack[0] = 0x1b;
            startpack[1] = 0x53;
            startpack[2] = 0x00;
            startpack[3] = 0x00;
            startpack[4] = 0x03;
            startpack[5] = 0x00;
            startpack[6] = 0x00;
            startpack[7] = 0x00;
            startpack[8] = 0x00;
            startpack[9] = 0x00;
            startpack[10] = 0x00;
            startpack[11] = 0x00;
            startpack[12] = 0x1B;
            startpack[13] = 0x45;
            // A count is passed, so this uses the Opros_FromStart overload even though the packet
            // is 14 bytes.
            int resstart = OprosOnePacket(startpack, 1);
            if (resstart < 0)
            {
                resstart = OprosOnePacket(startpack,1);
            }
            if (resstart < 0)
            {
                state = 5;
                label_info.Invoke(MethodShowInfo);
                return -1;
            }

            state = 6;
            stateetap = 0;
            label_info.Invoke(MethodShowInfo);
            maxetap = MasPackets.Count;
            // Each packet gets up to 1000 calls of the 5-send handshake, that is up to 5000 sends,
            // with 5 ms between calls.
            int COUNT_POPYT_ANSWER = 1000;
            int count_err = 0;
            Thread.Sleep(200);
            start = DateTime.Now;
            for (int i = 0; i < MasPackets.Count; i++)
            {
                // stateetap is the index before the send, so the bar shows packets already
                // confirmed.
                stateetap = i;
                label_info.Invoke(MethodShowInfo);
                panel_progress.Invoke(MethodProgress);

                byte[] thispack = MasPackets[i] as byte[];

                countp = 0;
                int exitp = 0;
                for (int j = 0; j < COUNT_POPYT_ANSWER; j++)
                {
                    int resf = OprosOnePacket(thispack);
                    if (resf >= 0)
                    {
                        break;
                    }
                    Thread.Sleep(5);
                    if (j == (COUNT_POPYT_ANSWER - 1))   //если прочитали неправильный пакет и это последняя попытка
                    {
                        count_err++;
                        counterror++;
                        exitp++;
                        break;
                    }
                }
                // One packet that never gets an echo ends the whole write with state 16.
                if (exitp > 0)
                {
                    state = 16;
                    label_info.Invoke(MethodShowInfo);
                    return -1;          //запись окончательно неудачная
                }

            }             

            //ВСПОМОГАТЕЛЬНЫЙ КОНЕЧНЫЙ ПАКЕТ
            byte[] endpack = new byte[14];
            // End packet kind 0x14; the write counts as complete (state 7) only if one of two
            // handshakes on it succeeds, otherwise state stays 6.
            endpack[0] = 0x1b;
            endpack[1] = 0x53;
            endpack[2] = 0x00;
            endpack[3] = 0x00;
            endpack[4] = 0x14;
            endpack[5] = 0x00;
            endpack[6] = 0x00;
            endpack[7] = 0x00;
            endpack[8] = 0x00;
            endpack[9] = 0x00;
            endpack[10] = 0x00;
            endpack[11] = 0x00;
            endpack[12] = 0x1B;
            endpack[13] = 0x45;
            int resfinish = OprosOnePacket(endpack);
            if (resfinish < 0)
            {
                resfinish = OprosOnePacket(endpack);
            }

            // A failed end packet is not reported separately; the message simply stays at the
            // progress text.
            if (resfinish >= 0)   //то есть запись завершна успешно, а ошибка произошла на предыдущем этапе
            {
                state = 7;
                label_info.Invoke(MethodShowInfo);
            }

            if (count_err > 0)
            {
                return -count_err;     //запись успешная, но возникали притыки в записи 
            }

            return 1;                   // запись успешная без притыков
        }

        /// <summary>
        /// Прошивка отправлением большого пакета
        /// </summary>
        /// <param name="MasBigPackets">массив больших пакетов</param>
        /// <param name="type">тип функции - должен быть равен 1 всегда</param>
        /// <returns>-3 - остановлено пользователем, -1 - пакет не записан, запись остановлена, 1 - успешно</returns>
        public int AllPacketsOnDevice(ArrayList MasBigPackets, int type)
        {
            // Frame writer used by both flash flows: sends each frame with OprosBigPacket, updates
            // progress after each acknowledged frame, then sends a closing packet whose kind
            // depends on is_changecode. Returns 1, -1 after a failed frame, or -3 on a stop
            // request.
            state = 6;
            stateetap = 0;
            maxetap = MasBigPackets.Count;
            int COUNT_POPYT_ANSWER = 1000;
            int count_err = 0;
            Thread.Sleep(200);
            start = DateTime.Now;
            label_info.Invoke(MethodShowInfo);

            for (int i = 0; i < MasBigPackets.Count; i++)
            {
                // stopping is checked before each frame and before and after each handshake, so a
                // stop request ends the loop within one read; returning -3 leaves closing the port
                // and resetting the state to StopProcess.
                if (stopping == 1)
                {
                    stopping = 2;
                    return -3;
                }
                byte[] thispack = MasBigPackets[i] as byte[];

                countp = 0;

                // Up to 1000 calls of OprosBigPacket with 5 tries each, that is up to 5000 sends
                // of one frame, with 5 ms pauses between calls.
                for (int j = 0; j < COUNT_POPYT_ANSWER; j++)
                {
                    if (stopping == 1)
                    {
                        stopping = 2;
                        return -3;
                    }
                    //функция отправления и считывания ответа
                    int resf = OprosBigPacket(thispack, 5);
                    if (stopping == 1 || stopping==2)
                    {
                        stopping = 2;
                        return -3;
                    }

                    if (resf >= 0)
                    {
                        break;
                    }
                    Thread.Sleep(5);
                    if (j == (COUNT_POPYT_ANSWER - 1))   //если прочитали неправильный пакет и это последняя попытка
                    {
                        count_err++;
                        counterror++;
                        break;
                    }
                }
                // A frame that never gets acknowledged ends the write: the stop packet is sent and
                // state 16 shown.
                if (count_err > 0)
                {
                    OprosToStop();      //устройство оставляет старую программу
                    state = 16;
                    label_info.Invoke(MethodShowInfo);
                    return -1;          //запись окончательно неудачная
                }
                // stateetap advances after the acknowledgement, so the last frame brings the bar
                // to full width and the percentage to 100.
                stateetap = i + 1;
                label_info.Invoke(MethodShowInfo);
                panel_progress.Invoke(MethodProgress);
            }

     
            if (stopping == 1)
            {
                stopping = 2;
                return -3;
            }
            
            // Closing packets are 16 bytes with size byte 0x0E (16 - 2) and kind 0x14 or 0x15; the
            // 0x15 form has the same bytes as the packet OprosToStop sends.
            if (is_changecode == 0)
            {
                //программа неоригинальная, сообщаем об этом программатору

                byte[] endpack = new byte[16];         //обработка закончена
                endpack[0] = 0x1b;
                endpack[1] = 0x53;
                endpack[2] = 0x00;
                endpack[3] = 0x0e;
                endpack[4] = 0x00;
                endpack[5] = 0x00;
                endpack[6] = 0x14;
                endpack[7] = 0x00;
                endpack[8] = 0x00;
                endpack[9] = 0x00;
                endpack[10] = 0x00;
                endpack[11] = 0x00;
                endpack[12] = 0x00;
                endpack[13] = 0x00;
                endpack[14] = 0x1B;
                endpack[15] = 0x45;
                int resfinish = OprosOnePacket(endpack, 1);
                if (resfinish < 0)
                {
                    resfinish = OprosOnePacket(endpack, 1);
                }

                // Without a confirmed reply the 0x14 path leaves state at 6, while the 0x15 path
                // below shows state 13.
                if (resfinish >= 0)   //то есть запись завершна успешно, а ошибка произошла на предыдущем этапе
                {
                    state = 7;
                    label_info.Invoke(MethodShowInfo);
                }
            }
            else
            {
                //программа оригинальная, сообщаем об этом программатору
                byte[] endpack = new byte[16];         //обработка закончена
                endpack[0] = 0x1b;
                endpack[1] = 0x53;
                endpack[2] = 0x00;
                endpack[3] = 0x0e;
                endpack[4] = 0x00;
                endpack[5] = 0x00;
                endpack[6] = 0x15;
                endpack[7] = 0x00;
                endpack[8] = 0x00;
                endpack[9] = 0x00;
                endpack[10] = 0x00;
                endpack[11] = 0x00;
                endpack[12] = 0x00;
                endpack[13] = 0x00;
                endpack[14] = 0x1B;
                endpack[15] = 0x45;
                int resfinish = OprosOnePacket(endpack, 1);
                if (resfinish < 0)
                {
                    resfinish = OprosOnePacket(endpack, 1);
                }
                if (resfinish >= 0)   //то есть запись завершна успешно, а ошибка произошла на предыдущем этапе
                {
                    state = 7;
                    label_info.Invoke(MethodShowInfo);
                }
                else
                {
                    // State 13 reports that the closing packet got no matching reply even though
                    // all frames were acknowledged.
                    state = 13;
                    label_info.Invoke(MethodShowInfo);
                }
            }

            if (count_err > 0)
            {
                return -count_err;     //запись успешная, но возникали притыки в записи 
            }

            return 1;                   // запись успешная без притыков
        }

        /// <summary>
        /// Остановка процесса записи во флеш
        /// </summary>
        /// <returns></returns>
        public int OprosToStop()
        {
            // Sends the 16-byte kind-0x15 packet with two single-try handshakes and records the
            // outcome in stopstate for ShowInfo; returns 0 on an echo and -1 otherwise.
            byte[] stoppack = new byte[16]; //пакет остановки
            stoppack[0] = 0x1b;
            stoppack[1] = 0x53;
            stoppack[2] = 0x00;
            stoppack[3] = 0x0e;
            stoppack[4] = 0x00;
            stoppack[5] = 0x00;
            stoppack[6] = 0x15;
            stoppack[7] = 0x00;
            stoppack[8] = 0x00;
            stoppack[9] = 0x00;
            stoppack[10] = 0x00;
            stoppack[11] = 0x00;
            stoppack[12] = 0x00;
            stoppack[13] = 0x00;
            stoppack[14] = 0x1B;
            stoppack[15] = 0x45;
            int resstop = OprosOnePacket(stoppack, 1);
            if (resstop < 0)
            {
                resstop = OprosOnePacket(stoppack, 1);
            }
            if (resstop >= 0)
            {
                stopstate =1;
                return 0;
            }
            stopstate = -1;
            return -1;
        }


        private void button_start_Click(object sender, EventArgs e)
        {
            // Resets stopping so a flag left at 2 by an earlier stop does not end the new run at
            // its first check.
            stopping = 0;
            ShowComPorts();

            if (checkBox_changecode.Checked)
            {
                is_changecode = 1;
            }

            comport_number = -1;
            // ShowComPorts has just cleared and refilled the hidden list, which leaves no item
            // selected, so SelectedItem is null, Contains throws and the catch leaves
            // comport_number at -1, meaning an all-port search.
            string selected_port = (string)comboBox_comport.SelectedItem;
            try
            {
                if (selected_port.Contains("COM"))
                {
                    comport_number = Convert.ToInt32(selected_port.Replace("COM", ""));
                }
                else
                {
                    comport_number = -1;
                }
            }
            catch (Exception)
            {
                comport_number = -1;
            }

            // An empty list means the port scan returned no names at all.
            if (comboBox_comport.Items.Count == 0)
            {
                string[] maslang = new string[2];
                if (LangConf.trueload == 1)
                {
                    maslang[0] = LangConf.LanguageBase["mb1"] as string;
                    maslang[1] = LangConf.LanguageBase["mb2"] as string;
                }
                else
                {
                    maslang[0] = "Устройств не обнаружено";
                    maslang[1] = "Нельзя запустить";
                }
                MessageBox.Show(maslang[0], maslang[1],
                                    MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                return;
            }

            // Both buttons are disabled before the worker starts; the worker's own exits and
            // StopProcess turn them back on through EnableButton.
            button_start.Enabled = false;
            button_GetSerialDevice.Enabled = false;
            InitThread();
        }
        
        private void InitThread()
        {
            // The background flag lets the process exit while the worker runs; BaseProcess2
            // reaches the controls only through Invoke.
            BaseThread = new Thread(BaseProcess2);
            BaseThread.IsBackground = true;      //завершит автоматически все потоки
            // The same thread setup (background, highest priority, single-threaded apartment) is
            // repeated for the stop and info threads.
            BaseThread.Priority = ThreadPriority.Highest;
            BaseThread.SetApartmentState(ApartmentState.STA);
            BaseThread.Start();
        }

        private void ShowComPorts()
        {
            // Adds each port name before a trial open; the first exception ends the scan, so the
            // port that failed stays in the list but later names are not added.
            comboBox_comport.Items.Clear();
            foreach (string s in System.IO.Ports.SerialPort.GetPortNames())
            {
                try
                {
                    SerialPort sp = new SerialPort(s);
                    comboBox_comport.Items.Add(s);
                    sp.Open();
                    if (sp.IsOpen)
                    {
                        sp.Close();
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        private string GetPage(string url, int encod)
        {

            // Plain GET that returns the body decoded as code page 1251 (encod 0) or UTF-8;
            // callers here always pass 1.
            HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(url);
            webRequest.Method = "GET";
            webRequest.Accept = "application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
            webRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US) AppleWebKit/534.13 (KHTML, like Gecko) Chrome/9.0.597.84 Safari/534.13";
            webRequest.Timeout = 120000; //максимальное время обработки - 2 минут

            Encoding encoding;
            // Every caller compares markers in the decoded text, so the encoding must match what
            // the server sends.
            if (encod == 0)
            {
                encoding = Encoding.GetEncoding(1251);
            }
            else
            {
                encoding = Encoding.UTF8;
            }

            HttpWebResponse httpResponse;
            try
            {
                // A failed request (timeout, DNS, HTTP error status) returns an empty string
                // instead of throwing; a read error below also leaves the result empty.
                httpResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (Exception)
            {
                return "";
            }

            StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream(), encoding);
            string pageSource = "";
            try
            {
                pageSource = responseReader.ReadToEnd();
            }
            catch (Exception)
            {
            }
            httpResponse.Close();
            return pageSource;
        }

        public string[] GetDataFromServer(int serial_number, int serial_plus_key, int sn_pr, int typedev, int type_pl)
        {
            // Asks the server for the write records of one device; ct carries the current tick
            // count, so repeated requests never share a URL.
            string potok = "";
            //0 - оружие, 1 - повязка, 2 - радиобаза, 3-контрольная точка, 4 - ретранс, 5 - регенерация

            try
            {
                potok = GetPage("http://flashserver.example/work.php?sn=" + serial_number + "&spk=" + serial_plus_key.ToString() +"&snp="+sn_pr.ToString() + "&td=" + typedev.ToString() + "&tpl=" + type_pl.ToString() + "&ct=" + DateTime.Now.Ticks, 1);
                // The deactivation marker is checked before splitting, and its one-element result
                // is recognised by BaseProcess2.
                if (potok.Contains("error-deactivation"))
                {
                    return new string[1] { "deactivation" };
                }

                // Example: "x+++AABB<br>CCDD+++" splits into "x" and "AABB<br>CCDD", giving the
                // records "AABB" and "CCDD"; only the second "+++" part is used.
                string[] parts = potok.Split(new string[1] { "+++" }, StringSplitOptions.RemoveEmptyEntries);
                string[] records = parts[1].Split(new string[1] { "<br>" }, StringSplitOptions.RemoveEmptyEntries);
                return records;

            }
            catch (Exception)
            {
                // Any failure, including a reply with fewer than two "+++" parts such as the empty
                // string GetPage returns on error, lands here: state 8 is shown and null returned,
                // and BaseProcess2 then replaces the state with 12.
                state = 8;
                label_info.Invoke(MethodShowInfo);
                return null;
            } 
        }

        public int GetDataFromServer(int sn_pr)
        {
            // Activation check for the programmer serial: 1 when the reply contains "+++1+++", 0
            // for any other reply including the empty string from a failed request, and -1 only if
            // an exception escapes. BaseProcess2 stops only on 0.
            string potok = "";
            try
            {
                potok = GetPage("http://flashserver.example/work.php?snp=" + sn_pr.ToString() + "&iga=1" + "&ct=" + DateTime.Now.Ticks, 1);

                if (potok.Contains("+++1+++"))
                {
                    return 1;
                }
                return 0;

            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Парсинг и составление большого пакета для отправки
        /// </summary>
        /// <param name="mdatastr">Массив HEX в виде строк</param>
        /// <returns></returns>
        public ArrayList ConvertDSMasBigPacket(string[] mdatastr)
        {
            // Server records are hex strings, each turned into bytes two characters at a time;
            // every record must supply at least 12 bytes because 12 are copied from each.
            ArrayList MasBigPackets = new ArrayList();
            ArrayList MasPackets = new ArrayList();
            for (int i = 0; i < mdatastr.Length; i++)
            {
                string thisst = mdatastr[i];
                byte[] thispack = new byte[thisst.Length / 2];
                for (int j = 0; j < thisst.Length; j += 2)
                {
                    thispack[j / 2] = Convert.ToByte(thisst.Substring(j, 2), 16);

                }
                MasPackets.Add(thispack);
            }

            //конвертация в большие пакеты
            int maxcountdata = 120; //макс. кол-во малых пакетов в одном большом
            int numseq = 1;
            // Rounding-up division gives the frame count; 250 records give (250 + 119) / 120 = 3
            // frames of 120, 120 and 10 records.
            for (int i = 0; i < (MasPackets.Count + maxcountdata - 1) / maxcountdata; i++) //кол-во больших пакетов
            {
                int maxpointmas = 0;
                if (i == (MasPackets.Count / maxcountdata))
                {
                    maxpointmas = MasPackets.Count;
                }
                else
                {
                    maxpointmas = (i + 1) * maxcountdata;
                }
                // Length is 9 + 12n with size field 7 + 12n; a final frame of 10 records is 129
                // bytes with size 127, sent as 00 7F.
                byte[] nextBigPack = new byte[9 + 12 * (maxpointmas - i * maxcountdata)];
                int sizeb = 7 + 12 * (maxpointmas - i * maxcountdata);
                nextBigPack[0] = 0x1b;
                nextBigPack[1] = 0x53;

                byte[] sb = BitConverter.GetBytes(sizeb);
                nextBigPack[2] = sb[1];
                nextBigPack[3] = sb[0];
                nextBigPack[4] = 0x00;
                nextBigPack[5] = 0x00;
                nextBigPack[6] = 0x04;  //помечаем как точный пакет

                numseq = i + 1;
                if (numseq > 255)
                {
                    numseq -= 255;
                }
                nextBigPack[7] = ((byte)numseq);

                int pointmasnew = 0;
                for (int q = i * maxcountdata; q < maxpointmas; q++)        //для каждого адреса большого пакета
                {
                    //загрузка данных из предвариональных пакетов я
                    byte[] mp = MasPackets[q] as byte[];

                    // Bytes 0 to 11 of each record are copied as they are; any bytes after 11 are
                    // ignored.
                    nextBigPack[8 + pointmasnew] = mp[0];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[1];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[2];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[3];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[4];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[5];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[6];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[7];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[8];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[9];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[10];
                    pointmasnew++;
                    nextBigPack[8 + pointmasnew] = mp[11];
                    pointmasnew++;
                }

                // Same check-byte rule as ConvertMasBigPacket: from index 2 to the last record
                // byte, stored in the final slot.
                nextBigPack[8 + pointmasnew] = CurrTr.CalcCrc(nextBigPack, 2, 8 + pointmasnew - 1);

                MasBigPackets.Add(nextBigPack);
            }
            //конвертация в большие пакеты

            return MasBigPackets;
        }

        private void BaseProcess2()
        {
            // Worker for a remote flash: find the programmer, read its serial, check activation
            // and read the target's serial (step 1), wait for the user's device choice (step 2),
            // download and pack the records and send the start packet (step 3), then write (step
            // 4). Exits that fail reset the UI here; after a stop request it sets stopping to 2
            // and leaves the reset to StopProcess.
            state = 0;
            label_info.Invoke(MethodShowInfo);
            panel_progress.Invoke(MethodProgress);
            int resf = -1;
            // The all-port search here is FindTranlator2; a selected port would go to
            // FindTranslator(n).
            if (comport_number == -1)
            {
                resf = CurrTr.FindTranlator2();
            }
            else
            {
                resf = CurrTr.FindTranslator(comport_number);
            }

            // Each check between stages acknowledges a stop by setting 2 and returning, which
            // releases StopProcess's wait.
            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            // ComPort can be null when no programmer was found, hence the null check before
            // closing.
            if (resf < 0)
            {
                state = 1;
                label_info.Invoke(MethodShowInfo);
                is_enable = 1; //кнопку старт можно снова включать
                bigstep = -1;
                button_start.Invoke(MethodEnable);
                if (CurrTr.ComPort != null)
                {
                    if (CurrTr.ComPort.IsOpen)
                    {
                        CurrTr.ComPort.Close();
                    }
                }
                return;
            }

            state = 2;
            label_info.Invoke(MethodShowInfo);
            //----------------------------------
            bigstep = 1;
            // The control whose Invoke is used does not matter; any control's Invoke runs the
            // delegate on the UI thread.
            label_bigstep.Invoke(MethodShowInfo);
            //----------------------------------
            int[] serial_n;

            //----------------------------------
            //получаем серийный контроллера
            int serial_control = GetSerialController();
            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            //----------------------------------
            //проверяем валидирован ли программатор?
            int resactive = GetDataFromServer(serial_control);
            // 0 covers both an explicit refusal and the empty reply of a failed request; -1 and 1
            // both continue, and a negative GetSerialController result is sent on unchanged.
            if (resactive == 0)
            {
                OprosToStop();
                is_enable = 1;
                button_start.Invoke(MethodEnable);
                state = 11;         //устройство деактивировано
                bigstep = -1;
                label_info.Invoke(MethodShowInfo);
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }

            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            //----------------------------------
            //получаем серийный прошиваемого устройства
            serial_n = CurrTr.GetSerialNumber();

            // GetSerialNumber gives the target serial in element 0 and a key in element 1; both go
            // to the server later.
            if (serial_n == null)
            {
                OprosToStop();
                is_enable = 1;
                button_start.Invoke(MethodEnable);
                state = 10;         //серийный номер прошиваемого устройства не получен
                bigstep = -1;
                label_info.Invoke(MethodShowInfo);
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }

            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            //----------------------------------
            serial_dev = serial_n[0];   //получаем серийный номер

            // Serial 0 or 0x00FFFFFF aborts with state 14.
            if (serial_dev == 0x00000000 || serial_dev == 0x00FFFFFF) //если серийный номер или 0, или FF 
            {
                OprosToStop();
                is_enable = 1;
                button_start.Invoke(MethodEnable);
                state = 14;         //флаг remote на устройстве не установлен (устройство отключилось)
                bigstep = -1;
                label_info.Invoke(MethodShowInfo);
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }



            //----------------------------------
            // БЕРЕМ ДАННЫЕ С СЕРВЕРА
            //----------------------------------
            bigstep = 2;
            label_bigstep.Invoke(MethodShowInfo);
            //----------------------------------
            //----------------------------------
            label_bigstep.Invoke(MethodStepManipul); //через видимый элемент: у скрытых списков ещё нет окна

            //ждём когда пользователь нажмёт кнопку
            while (type_device < 0)
            {
                // Polled every 100 ms; button_tdsel_Click ends the wait by setting type_device,
                // and a stop request ends it too.
                if (stopping == 1)
                {
                    stopping = 2;
                    return;
                }
                Thread.Sleep(100);
            }

            // Serial 0x00010101 keeps the raw list index; StepManipul selected index 2 for it.
            if (serial_dev != 0x00010101)
            {
                // Serials from 0x700000 get a list without the weapon entry, so every index moves
                // up by 1 (index 0, armband, becomes code 1).
                if (serial_dev >= 0x700000)             //если серийник в старом и новом формате
                {
                    switch (type_device) //0 - оружие, 1 - повязка, 2 - радиобаза
                    {
                        case 0:
                            type_device = 1;
                            break;
                        case 1:
                            type_device = 2;
                            break;
                        case 2:
                            type_device = 3;
                            break;
                        case 3:
                            type_device = 4;
                            break;
                        case 4:
                            type_device = 5;
                            break;
                        case 5:
                            type_device = 6;
                            break;
                    }
                }
                else
                {
                    // Lower serials list the weapon first and no armband, so 0 stays 0 and the
                    // rest move up by 1, e.g. index 1 (radio base) becomes code 2.
                    if (type_device == 0)
                    {
                        type_device = 0;
                    }
                    else
                    {
                        switch (type_device) //0 - оружие, 1 - повязка, 2 - радиобаза
                        {
                            case 1:
                                type_device = 2;
                                break;
                            case 2:
                                type_device = 3;
                                break;
                            case 3:
                                type_device = 4;
                                break;
                            case 4:
                                type_device = 5;
                                break;
                            case 5:
                                type_device = 6;
                                break;
                        }
                    }
                }
            }
            label_info.Invoke(MethodShowInfo);
            // Step 3 starts with step3_state still 0, so the stop button stays usable during the
            // download below.
            bigstep = 3;
            label_bigstep.Invoke(MethodShowInfo);
            //----------------------------------
            comboBox_typedev.Invoke(MethodStepManipul);
            comboBox_typepl.Invoke(MethodStepManipul);
            button_tdsel.Invoke(MethodStepManipul);
            int serial_sn = serial_n[0];
            int serial_sn_key = serial_n[1];
            // Blocks on the HTTP request for up to the 2-minute timeout set in GetPage.
            string[] datahex = GetDataFromServer(serial_sn, serial_sn_key, serial_control, type_device, type_pl);
            
            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            // State 12 overrides the 8 already shown inside GetDataFromServer.
            if (datahex == null)
            {
                OprosToStop();
                is_enable = 1;
                button_start.Invoke(MethodEnable);
                state = 12;
                bigstep = -1;
                // type_device is reset so the next run waits for a new choice instead of passing
                // straight through step 2.
                type_device = -1;
                label_info.Invoke(MethodShowInfo);

                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }

            if (datahex[0] == "deactivation")
            {
                OprosToStop();
                is_enable = 1;
                button_start.Invoke(MethodEnable);
                state = 11;
                bigstep = -1;
                label_info.Invoke(MethodShowInfo);
                type_device = -1;
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }

            // The whole image is converted before anything is sent, so a malformed record stops
            // the run before the start packet.
            ArrayList MasBigPackets = ConvertDSMasBigPacket(datahex);

            if (stopping == 1)
            {
                stopping = 2;
                return;
            }


            // From here until StartProcessD returns, step3_state 1 blocks the stop button,
            // StopProcess and closing the form.
            step3_state = 1;
            label_bigstep.Invoke(MethodShowInfo);
            button_stop.Invoke(MethodStepManipul); //запрещаем нажимать на кнопку

            //----------------------------------
            int resprepare = StartProcessD();   //отправка пакета 0

            // A failed start packet resets everything here, including step3_state, since
            // StopProcess would refuse to run while it is 1.
            if (resprepare < 0)
            {
                OprosToStop();
                is_enable = 1;
                type_device = -1;
                step3_state = 0;
                button_stop.Invoke(MethodStepManipul); //шаг 3 без подготовки: кнопка снова доступна
                bigstep = -1;
                label_bigstep.Invoke(MethodShowInfo);
                button_start.Invoke(MethodEnable);
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
                return;
            }

            // Switching to step 4 makes StepManipul re-enable the stop button and clear the red
            // warning color.
            bigstep = 4;
            button_stop.Invoke(MethodStepManipul); //включаем кнопку
            label_bigstep.Invoke(MethodShowInfo);

            if (stopping == 1)
            {
                stopping = 2;
                return;
            }

            
            //----------------------------------
            typecurrproc = 1;
            //----------------------------------
            typecurrproc = 2;
            state = 4;
            label_info.Invoke(MethodShowInfo);

            //----------------------------------
            //----------------------------------//-----------------------------------
            //----------------------------------запись во флеш
            //----------------------------------//-----------------------------------
            CurrTr.ComPort.DiscardInBuffer();
            // Both buffers are emptied so leftovers from the handshakes are not read as the first
            // frame's acknowledgement.
            CurrTr.ComPort.DiscardOutBuffer();
            // The outcome is shown through state, set inside the call; only a stop request changes
            // what happens next here.
            AllPacketsOnDevice(MasBigPackets, 1);

            // On a stop the worker returns without closing the port; StopProcess does the closing
            // and the UI reset.
            if (stopping == 2 || stopping == 1)
            {
                stopping = 2;
                return;
            }

            //закрытие соединения
            if (CurrTr.ComPort.IsOpen)
            {
                CurrTr.ComPort.Close();
            }
            // Returning bigstep to -1 is what FormClosed waits for and what makes StopProcess
            // treat the form as idle.
            bigstep = -1;
            label_info.Invoke(MethodShowInfo);
            label_bigstep.Invoke(MethodShowInfo);

            type_device = -1;
            is_enable = 1;
            step3_state = 0;
            button_start.Invoke(MethodEnable);

        }

        private void button_stop_Click(object sender, EventArgs e)
        {
            // stopping above 0 means a stop is running or has finished since the last start; the
            // click is then ignored.
            if (stopping > 0)
            {
                return;
            }

            // StopProcess waits and polls, so it runs on its own thread to keep the UI responsive.
            StopThread = new Thread(StopProcess);
            StopThread.IsBackground = true;      //завершит автоматически все потоки
            StopThread.Priority = ThreadPriority.Highest;
            StopThread.SetApartmentState(ApartmentState.STA);
            StopThread.Start();
            return;
        }

        private void StopProcess()
        {
            //=0 - нет, 1- процесс запущен, 2 - остановка прошла штатно, -1 - ошибка
            if (bigstep == 3 && step3_state == 1)
            {
                // A stop during step-3 preparation is refused outright.
                return;
            }
            // Nothing to stop when no run is active or the worker was already aborted.
            if (bigstep == -1 || this.BaseThread == null)
            {
                return; //экстренный случай: делать нечего - процесс не запущен или уже остановлен
            }

            // Setting 1 asks the worker to stop at its next check; the loop below waits up to 10 s
            // for it to answer with 2, then forces 2.
            stopping = 1;
            button_stop.Invoke(MethodStepManipul);
            DateTime wait_start = DateTime.Now;
            while (stopping < 2)
            {
                if ((DateTime.Now - wait_start).TotalSeconds > 10) //жёстко ждём результат прошивки 10 секунд, если не дождались, то принудительно останавливаем
                {
                    stopping = 2; //отправляем окончательно на остановку
                    break;  //зависли окончательно
                }
                Application.DoEvents();
                Thread.Sleep(200);
            }

            // Only a write in progress gets the stop packet; buffers are emptied first, and an
            // exception there (for example a closed port) skips the packet and shows state 15.
            if (bigstep == 4)
            {
                int is_access_stop = 1;
                try
                {
                    CurrTr.ComPort.DiscardInBuffer();
                    CurrTr.ComPort.DiscardOutBuffer();
                }
                catch (Exception)
                {
                    is_access_stop = 0;
                }

                int resstop = -1;
                if (is_access_stop == 1)
                {
                    resstop = OprosToStop();
                    if (resstop < 0)
                    {
                        state = 15;
                    }
                    else
                    {
                        state = -1;
                    }
                }
                else
                {
                    state = 15;
                }
            }
            else
            {
                state = -1;
            }

            if (CurrTr.ComPort.IsOpen)
            {
                CurrTr.ComPort.Close();
            }

            // Abort ends the worker whether it acknowledged or the 10 s wait ran out.
            if (BaseThread != null)
            {
                BaseThread.Abort();                  //остановка главного процесса
                BaseThread = null;
            }

            //----------------------------------
            typecurrproc = 0;
            // Counters and step fields return to their idle values; stopping is left at 2 until
            // the next start.
            stateetap = 0;
            maxetap = 0;
            countp = 0;
            counterror = 0;
            prognozsec = 0;
            step3_state = 0;
            type_device = -1;
            counttmz = 0;
            //----------------------------------

            bigstep = -1;
            label_info.Invoke(MethodShowInfo);
            label_bigstep.Invoke(MethodStepManipul);
            panel_progress.Invoke(MethodProgress);

            is_enable = 1;
            button_start.Invoke(MethodEnable);
            // A fresh TranslatorInfo drops the old connection object, so the next search starts
            // from a new one.
            CurrTr = new TranslatorInfo();
            return;
        }

        public int StartProcessD()
        {
            // Sends the 16-byte kind-0x03 start packet (size byte 0x0E) with two single-try
            // handshakes; failure shows state 5 and returns -1, success returns 0.
            byte[] startpack = new byte[16];
            startpack[0] = 0x1b;
            startpack[1] = 0x53;
            startpack[2] = 0x00;
            startpack[3] = 0x0e;
            startpack[4] = 0x00;
            startpack[5] = 0x00;
            startpack[6] = 0x03;
            startpack[7] = 0x00;
            startpack[8] = 0x00;
            startpack[9] = 0x00;

            startpack[10] = 0x00;
            startpack[11] = 0x00;
            startpack[12] = 0x00;
            startpack[13] = 0x00;

            startpack[14] = 0x1B;
            startpack[15] = 0x45;
            int resstart = OprosOnePacket(startpack,1);
            if (resstart < 0)
            {
                resstart = OprosOnePacket(startpack,1);
            }
            if (resstart < 0)
            {
                state=5;
                label_info.Invoke(MethodShowInfo);
                return -1;
            }
            return 0;
        }

        public int GetSerialController()
        {
            // Asks the programmer for its own serial with a 7-byte kind-0x08 request (size byte
            // 0x05 = 7 - 2) and reads the reply with Opros_FromByteFl(10, 5000).
            int serial_d = 0;
            byte[] packet = new byte[7];
            packet[0] = 0x1b;
            packet[1] = 0x53;
            packet[2] = 0x00;
            packet[3] = 0x05;
            packet[4] = 0x00;
            packet[5] = 0x00;
            packet[6] = 0x08;

            int sent = CurrTr.Opros_to(packet); //отправляем пакет в программатор, чтобы он дал нам серийный
            if (sent < 0)
            {
                return -1;
            }

            // Returns -1 when the request could not be sent or no reply came, -2 for a reply of
            // another kind.
            byte[] reply = CurrTr.Opros_FromByteFl(10, 5000);
            if (reply == null)
            {
                return -1;
            }

            // Reply bytes 5 to 7 become the low three bytes of a little-endian int: 01 02 03 gives
            // 0x030201 = 197121.
            if (reply[0] == 0x1B && reply[1] == 0x53 && reply[2] == 0x00 && reply[3] == 0x00 && reply[4] == 0x08)//пришёл серийный
            {
                byte[] serial_bytes = new byte[4];
                serial_bytes[0] = reply[5];
                serial_bytes[1] = reply[6];
                serial_bytes[2] = reply[7];
                serial_d = BitConverter.ToInt32(serial_bytes, 0);
            }
            else
            {
                return -2;
            }

            return serial_d;
        }

        private void button_tdsel_Click(object sender, EventArgs e)
        {
            // Refuses until a board type is chosen; for device positions past 2 the list holds a
            // preselected "---", so the check passes.
            if (comboBox_typepl.SelectedIndex == -1)
            {
                MessageBox.Show("Вы не выбрали тип платы!", "Ошибка",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            // Setting type_device ends BaseProcess2's wait loop.
            type_device = comboBox_typedev.SelectedIndex;
            type_pl = comboBox_typepl.SelectedIndex;
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while the start packet is being prepared.
            if (bigstep == 3 && step3_state == 1)
            {
                e.Cancel = true;
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {

            // After the window closes, stops a running flash and waits up to 10 s for bigstep to
            // reach -1, pumping messages meanwhile, then reports the outcome; no report is shown
            // if the wait runs out.
            string[] maslang=new string[4];
            if (LangConf.trueload == 1)
            {
                maslang[0] = LangConf.LanguageBase["mb3"] as string;
                maslang[1] = LangConf.LanguageBase["mb4"] as string;
                maslang[2] = LangConf.LanguageBase["mb5"] as string;
                maslang[3] = LangConf.LanguageBase["mb4"] as string;
            }
            else
            {
                maslang[0] = "Всё успешно остановлено";
                maslang[1] = "Выход";
                maslang[2] = "Всё остановлено";
                maslang[3] = "Выход";
            }

            // During preparation FormClosing already refused the close, so nothing is done here.
            if (bigstep == 3 && step3_state == 1)
            {
                return;
            }

            if (bigstep == -1)
            {
                return;
            }

            // A stop already under way is only waited on, not started again.
            if (stopping > 0)
            {
                DateTime wait_start = DateTime.Now;

                while (bigstep > -1)
                {
                    TimeSpan waited = DateTime.Now - wait_start;
                    if (waited.TotalSeconds > 10)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                    Application.DoEvents();
                }

                // State 15 (stop packet failed or not sent) picks the "everything stopped" text
                // instead of "stopped successfully".
                if (bigstep == -1)
                {
                    if (state != 15)
                    {
                        MessageBox.Show(maslang[0], maslang[3], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(maslang[2], maslang[3], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                }
                return;
            }

            // Same stop thread as the stop button; the wait below watches bigstep rather than
            // stopping.
            StopThread = new Thread(StopProcess);
            StopThread.IsBackground = true;      //завершит автоматически все потоки
            StopThread.Priority = ThreadPriority.Highest;
            StopThread.SetApartmentState(ApartmentState.STA);
            StopThread.Start();

            DateTime stop_start = DateTime.Now;
            while (bigstep > -1)
            {
                TimeSpan waited = DateTime.Now - stop_start;
                if (waited.TotalSeconds > 10)
                {
                    break;
                }
                Thread.Sleep(50);
                Application.DoEvents();
            }
            if (bigstep == -1)
            {
                if (state != 15)
                {
                    MessageBox.Show(maslang[0], maslang[3], MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(maslang[2], maslang[3], MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }

        }

        public int SetSerialDevice(int serial_n)
        {
            // Sends a 10-byte kind-0x0A packet (size byte 0x08) carrying the low three bytes of
            // serial_n high byte first, so 0x010203 goes as 01 02 03, and requires the reply to
            // echo those three bytes.
            int serial_d = 0;
            byte[] serial_bytes = BitConverter.GetBytes(serial_n);

            byte[] packet = new byte[10];
            packet[0] = 0x1b;
            packet[1] = 0x53;
            packet[2] = 0x00;
            packet[3] = 0x08;
            packet[4] = 0x00;
            packet[5] = 0x00;
            packet[6] = 0x0A;
            // BitConverter gives the bytes low first, so index 2 is the highest of the three sent.
            packet[7] = serial_bytes[2];
            packet[8] = serial_bytes[1];
            packet[9] = serial_bytes[0];

            int sent = CurrTr.Opros_to(packet); //отправляем пакет в программатор, чтобы он запомнил серийный
            if (sent < 0)
            {
                return -1;
            }

            byte[] reply = CurrTr.Opros_FromByteFl(10, 1000);
            if (reply == null)
            {
                return -1;
            }


            // The returned number reads reply[5] as the low byte, so the echo 01 02 03 gives
            // 0x030201; the click handler only checks its sign.
            if (reply[0] == 0x1B && reply[1] == 0x53 && reply[2] == 0x00 && reply[3] == 0x00 && reply[4] == 0x0A && reply[5] == serial_bytes[2] && reply[6] == serial_bytes[1] && reply[7] == serial_bytes[0])//пришёл серийный
            {
                byte[] echo_bytes = new byte[4];
                echo_bytes[0] = reply[5];
                echo_bytes[1] = reply[6];
                echo_bytes[2] = reply[7];
                serial_d = BitConverter.ToInt32(echo_bytes, 0);
            }
            else
            {
                return -2;
            }

            return serial_d;
        }

        private void button_GetSerialDevice_Click(object sender, EventArgs e)
        {
            // Runs entirely on the UI thread: finds the programmer, reads its serial, asks the
            // server (op=1) for a serial for the chosen device type, stores it in the programmer
            // with SetSerialDevice, then reports to the server (op=2) and shows its reply.
            string[] maslang=new string[19];
            if (LangConf.trueload == 1)
            {
                // Messages sit in even slots and box titles in odd slots; slot 16 is the text
                // placed before the server's reply in label_infopsn.
                maslang[0] = LangConf.LanguageBase["GetSerialDevice0"] as string;
                maslang[1]=LangConf.LanguageBase["GetSerialDevice1"] as string;
                maslang[2] = LangConf.LanguageBase["GetSerialDevice2" ] as string;
                maslang[3]=LangConf.LanguageBase["GetSerialDevice3" ] as string;
                maslang[4] =LangConf.LanguageBase["GetSerialDevice4"] as string;
                maslang[5]=LangConf.LanguageBase["error"] as string;
                maslang[6]=LangConf.LanguageBase["GetSerialDevice6"] as string;
                maslang[7]=LangConf.LanguageBase["error"] as string;
                maslang[8]=LangConf.LanguageBase["GetSerialDevice8"] as string;
                maslang[9]=LangConf.LanguageBase["error"] as string;
                maslang[10] = LangConf.LanguageBase["GetSerialDevice10"] as string;
                maslang[11] = LangConf.LanguageBase["error"] as string;
                maslang[12] = LangConf.LanguageBase["GetSerialDevice12"] as string;
                maslang[13] = LangConf.LanguageBase["error"] as string;
                maslang[14] = LangConf.LanguageBase["GetSerialDevice14"] as string;
                maslang[15] = LangConf.LanguageBase["GetSerialDevice15"] as string;
                maslang[16] = LangConf.LanguageBase["GetSerialDevice16"] as string;
            }
            else
            {
                maslang[0] = "Необходимо выбрать тип устройства, для которого запрашивается серийный номер";
                maslang[1] = "Нельзя запустить";
                maslang[2] = "Устройств не обнаружено";
                maslang[3] = "Нельзя запустить";
                maslang[4] = "Программатор не обнаружен";
                maslang[5]="Ошибка";
                maslang[6]="У вас нет прав производить данную операцию";
                maslang[7]="Ошибка";
                maslang[8]="Превышение диапазона";
                maslang[9]="Ошибка";
                maslang[10] = "Неудача операции";
                maslang[11] = "Ошибка";
                maslang[12] = "Серийник не установлен.";
                maslang[13] = "Ошибка";
                maslang[14] = "Серийник установлен во временное хранилище! Теперь следует прошить устройство.";
                maslang[15] = "Внимание";
                maslang[16] = "Серийник успешно установлен во временное хранилище! Теперь следует незамедлительно прошить нужное устройство. Осталось запросов серийного номера: ";
            }

            label_infopsn.Text = "";

            // The device type comes from the serial tab's own list, not from comboBox_typedev.
            if (comboBox_deviceGS.SelectedIndex == -1)
            {
                MessageBox.Show(maslang[0], maslang[1],
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                return;
            }

            // Same port scan and parsing as button_start_Click, so comport_number ends at -1 and
            // the search covers all ports.
            ShowComPorts();
            if (checkBox_changecode.Checked)
            {
                is_changecode = 1;
            }

            comport_number = -1;
            string selected_port = (string)comboBox_comport.SelectedItem;
            try
            {
                if (selected_port.Contains("COM"))
                {
                    comport_number = Convert.ToInt32(selected_port.Replace("COM", ""));
                }
                else
                {
                    comport_number = -1;
                }
            }
            catch (Exception )
            {
                comport_number = -1;
            }

            if (comboBox_comport.Items.Count == 0)
            {
                MessageBox.Show(maslang[2], maslang[3],
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                return;
            }

            //-----------------------------------
            //Находим программатор
            //-----------------------------------
            int resf=-1;
            if (comport_number == -1)
            {
                resf = CurrTr.FindTranlator2();
            }
            else
            {
                resf = CurrTr.FindTranslator(comport_number);
            }

            // Only a pending stop request (stopping 1) cancels here.
            if (stopping == 1)
            {
                return;
            }

            if (resf < 0)
            {
                if (CurrTr.ComPort != null)
                {
                    if (CurrTr.ComPort.IsOpen)
                    {
                        CurrTr.ComPort.Close();
                    }
                }

                MessageBox.Show(maslang[4], maslang[5],
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                return;
            }
            //-----------------------------------
            //Получаем серийный номер программатора
            //-----------------------------------
            int serial_control = GetSerialController();
            //-----------------------------------
            //Получаем значение серийника устройства
            //-----------------------------------

            int type = comboBox_deviceGS.SelectedIndex;
            //0 - оружие, 1 - повязка, 2 - радиобаза, 3-контрольная точка, 4 - ретранс, 5 - регенерация
            int serial_device = 0;
            // A reply containing "error" other than error-0 or error-1 falls through to
            // Convert.ToInt32, which throws, so serial_device stays 0.
            try
            {
                string serial_device_s = GetPage("http://flashserver.example/work2.php?op=1&s=" + serial_control + "&t=" + type + "&ct=" + DateTime.Now.Ticks, 1);
                if (serial_device_s.Contains("error"))
                {
                    if (serial_device_s.Contains("error-0"))
                    {
                         MessageBox.Show(maslang[6], maslang[7],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                         if (CurrTr.ComPort != null)
                         {
                             if (CurrTr.ComPort.IsOpen)
                             {
                                 CurrTr.ComPort.Close();
                             }
                         }
                         return;
                    }
                    else if (serial_device_s.Contains("error-1"))
                    {
                        MessageBox.Show(maslang[8], maslang[9],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        if (CurrTr.ComPort != null)
                        {
                            if (CurrTr.ComPort.IsOpen)
                            {
                                CurrTr.ComPort.Close();
                            }
                        }
                        return;
                    }
                }
                serial_device = Convert.ToInt32(serial_device_s);
            }
            catch (Exception )
            {

            }
            
            // 0 therefore covers a failed request, an unparsable reply and a reply of 0.
            if (serial_device == 0)
            {
                MessageBox.Show(maslang[10],maslang[11],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                if (CurrTr.ComPort != null)
                {
                    if (CurrTr.ComPort.IsOpen)
                    {
                        CurrTr.ComPort.Close();
                    }
                }

                return;
            }

            // Any negative result, whether no reply or a reply not echoing the serial, counts as
            // failure.
            int resserial = SetSerialDevice(serial_device);
            if (resserial < 0)
            {
                MessageBox.Show(maslang[12], maslang[13],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                if (CurrTr.ComPort != null)
                {
                    if (CurrTr.ComPort.IsOpen)
                    {
                        CurrTr.ComPort.Close();
                    }
                }
                return;
            }

            // The report carries the programmer serial, the type and the serial just stored.
            string succ = GetPage("http://flashserver.example/work2.php?op=2&s=" + serial_control + "&t=" + type + "&ds=" + serial_device + "&ct=" + DateTime.Now.Ticks, 1);
            // Both outcomes show the same box; the op=2 reply itself is then shown in
            // label_infopsn after the "requests left" text.
            if (succ == "1")
            {
                //Отмечаем, что пошло
                MessageBox.Show(maslang[14], maslang[15],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Exclamation);

            }
            else
            {
                //Отмечаем, что пошло с ошибкой
                MessageBox.Show(maslang[14], maslang[15],
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Exclamation);
            }
            label_infopsn.Text = maslang[16] + succ;

            if (CurrTr.ComPort != null)
            {
                if (CurrTr.ComPort.IsOpen)
                {
                    CurrTr.ComPort.Close();
                }
            }
        }

        private void button_ru_Click(object sender, EventArgs e)
        {
            // Saves the choice with WriteConfParam(0, code), builds a new Language and reapplies
            // the texts; clicking the active language does nothing. The en and es handlers below
            // do the same with their codes.
            if (LangConf.lang != "ru")
            {
                Configuration config = new Configuration();
                config.WriteConfParam(0, "ru");
                LangConf = new Language();
                ReloadLangMainForm();
            }
        }

        private void button_en_Click(object sender, EventArgs e)
        {
            if (LangConf.lang != "en")
            {
                Configuration config = new Configuration();
                config.WriteConfParam(0, "en");
                LangConf = new Language();
                ReloadLangMainForm();
            }
        }

        private void button_es_Click(object sender, EventArgs e)
        {
            if (LangConf.lang != "es")
            {
                Configuration config = new Configuration();
                config.WriteConfParam(0, "es");
                LangConf = new Language();
                ReloadLangMainForm();
            }
        }

        private void comboBox_typedev_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refills the board-type list for the selected position: the first two positions get
            // board names, position 2 version names, and later positions a single preselected
            // "---" in a hidden list. Clearing the items drops the previous choice, so
            // button_tdsel_Click refuses until a new one is made.
            if (comboBox_typedev.SelectedIndex < 2)
            {
                comboBox_typepl.Visible = true;
                comboBox_typepl.Items.Clear();
                // These names depend on LangConf.lang and are written here rather than read from
                // the language table.
                if (LangConf.trueload == 1)
                {
                    switch (LangConf.lang)
                    {
                        case "ru":
                            comboBox_typepl.Items.Add("Старая плата");
                            comboBox_typepl.Items.Add("Новая плата");
                            break;
                        case "en":
                            comboBox_typepl.Items.Add("Old mainboard");
                            comboBox_typepl.Items.Add("New mainboard");
                            break;
                        case "es":
                            comboBox_typepl.Items.Add("Viejo placa principal");
                            comboBox_typepl.Items.Add("Nueva placa principal");
                            break;
                        default:
                            comboBox_typepl.Items.Add("Старая плата");
                            comboBox_typepl.Items.Add("Новая плата");
                            break;
                    }
                }
                else
                {
                    comboBox_typepl.Items.Add("Старая плата");
                    comboBox_typepl.Items.Add("Новая плата");
                }
            }

            // Position 2 uses version names instead of board names; its index still goes to
            // type_pl.
            if (comboBox_typedev.SelectedIndex == 2)
            {
                comboBox_typepl.Visible = true;
                comboBox_typepl.Items.Clear();
                if (LangConf.trueload == 1)
                {
                    switch (LangConf.lang)
                    {
                        case "ru":
                            comboBox_typepl.Items.Add("Старая версия");
                            comboBox_typepl.Items.Add("Новая версия");
                            break;
                        case "en":
                            comboBox_typepl.Items.Add("Old version");
                            comboBox_typepl.Items.Add("New version");
                            break;
                        case "es":
                            comboBox_typepl.Items.Add("Versión antigua");
                            comboBox_typepl.Items.Add("Nueva versión");
                            break;
                    }
                }
                else
                {
                    comboBox_typepl.Items.Add("Старая версия");
                    comboBox_typepl.Items.Add("Новая версия");
                }
            }

            // The preselected placeholder lets button_tdsel_Click pass its check for types that
            // need no board choice; type_pl then becomes 0.
            if (comboBox_typedev.SelectedIndex > 2)
            {
                comboBox_typepl.Items.Clear();
                comboBox_typepl.Items.Add("---");
                comboBox_typepl.SelectedIndex = 0;
                comboBox_typepl.Visible = false;
            }
        }

        private void tabControl1_Selected(object sender, TabControlEventArgs e)
        {
            // Opening the info tab queries the programmer on a background thread, unless the flash
            // worker is alive, in which case the error text is shown instead.
            if (tabControl1.SelectedIndex == 2)
            {
                if (BaseThread != null && BaseThread.IsAlive)
                {
                    label_InfoWR.Text = glob_langconf[39];  //программатор занят прошивкой
                    return;
                }
                Thread InfoWrTrThread = new Thread(GetInfoWrTr);
                InfoWrTrThread.IsBackground = true;      //завершит автоматически все потоки
                InfoWrTrThread.Priority = ThreadPriority.Highest;
                InfoWrTrThread.SetApartmentState(ApartmentState.STA);
                InfoWrTrThread.Start();
            }
        }

        private void GetInfoWrTr()
        {
            // Finds the programmer, reads its serial and asks the server (op=3) for three
            // "|"-separated values, shown as firmware, firmware stock and serial-request stock;
            // any exception ends in message 39.
            try
            {
                ShowComPorts();
                if (checkBox_changecode.Checked)
                {
                    is_changecode = 1;
                }

                comport_number = -1;
                string selected_port = (string)comboBox_comport.SelectedItem;
                try
                {
                    if (selected_port.Contains("COM"))
                    {
                        comport_number = Convert.ToInt32(selected_port.Replace("COM", ""));
                    }
                    else
                    {
                        comport_number = -1;
                    }
                }
                catch (Exception)
                {
                    comport_number = -1;
                }

                // Same port scan and parsing as the start button; an empty scan shows the "no
                // devices" text in the tab.
                if (comboBox_comport.Items.Count == 0)
                {
                    string[] maslang = new string[2];
                    if (LangConf.trueload == 1)
                    {
                        maslang[0] = LangConf.LanguageBase["mb1"] as string;
                        maslang[1] = LangConf.LanguageBase["mb2"] as string;
                    }
                    else
                    {
                        maslang[0] = "Устройств не обнаружено";
                        maslang[1] = "Нельзя запустить";
                    }
                    // Label writes go through this.Invoke because this method runs on a background
                    // thread.
                    this.Invoke(new Action(() => this.label_InfoWR.Text = maslang[0]));
                    return;
                }

                //-----------------------------------
                //Находим программатор
                //-----------------------------------
                int resf = -1;
                if (comport_number == -1)
                {
                    resf = CurrTr.FindTranlator2();
                }
                else
                {
                    resf = CurrTr.FindTranslator(comport_number);
                }

                // On a failed search the port, if one was opened, is closed before returning.
                if (resf < 0)
                {
                    string[] maslang = new string[2];
                    if (LangConf.trueload == 1)
                    {
                        maslang[0] = LangConf.LanguageBase["mb1"] as string;
                        maslang[1] = LangConf.LanguageBase["mb2"] as string;
                    }
                    else
                    {
                        maslang[0] = "Устройств не обнаружено";
                        maslang[1] = "Нельзя запустить";
                    }
                    this.Invoke(new Action(() => this.label_InfoWR.Text = maslang[0]));
                    if (CurrTr.ComPort != null)
                    {
                        if (CurrTr.ComPort.IsOpen)
                        {
                            CurrTr.ComPort.Close();
                        }
                    }
                    return;
                }
                //-----------------------------------
                //Получаем серийный номер программатора
                //-----------------------------------
                int serial_control = GetSerialController();

                // A stop request is acknowledged the same way as in BaseProcess2.
                if (stopping == 1)
                {
                    stopping = 2;
                    return;
                }

               
                string infwrtr =GetPage("http://flashserver.example/work3.php?op=3&s=" + serial_control.ToString() + "&ct=" + DateTime.Now.Ticks,1);
                // The deactivation reply shows the programmer's serial next to message 22.
                if (infwrtr.Contains("error-deactivation"))
                {
                    this.Invoke(new Action(() => this.label_InfoWR.Text = glob_langconf[22] + "\nSERIAL = " + serial_control.ToString()));
                    return;
                }
                

                // Example: "5|12|abc" gives firmware_stock "5", serial_stock "12" and firmware
                // "abc"; a reply with fewer than three fields throws and the catch shows message
                // 39.
                string[] parts = infwrtr.Split('|');
                string firmware_stock=parts[0];
                string serial_stock=parts[1];
                string firmware=parts[2];

                this.Invoke(new Action(()=>this.label_InfoWR.Text =glob_langconf[36]+": "+firmware+"\n"+glob_langconf[37]+": " + firmware_stock + "\n" + glob_langconf[38] + ": " + serial_stock+"\nSN: "+serial_control.ToString()));
            }
            catch (Exception)
            {
                // Any failure in the whole sequence, from port scan to parsing, ends in this
                // single text.
                this.Invoke(new Action(() => this.label_InfoWR.Text = glob_langconf[39]));
            }
        }        
    }
}

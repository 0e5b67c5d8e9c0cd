namespace ixvobex
{
  partial class CFromSmevExSettings
  {
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Button BtnOk;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.GroupBox groupBox3;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.CheckBox cbLogScanEvents;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.CheckBox cbAdaptiveZipEns403;
    private System.Windows.Forms.CheckBox cbAdaptiveZip6952BvsBvd;
    private System.Windows.Forms.CheckBox cbAdaptiveZip6952Other;
    private System.Windows.Forms.NumericUpDown edtInSmevScanPeriod;
    private System.Windows.Forms.NumericUpDown edtEns403MaxPortion;
    private System.Windows.Forms.NumericUpDown edt6952MaxPortion;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.NumericUpDown edtInScanTresholdSec;
    private System.Windows.Forms.CheckBox cbSmevMemoryDirCache;
    private System.Windows.Forms.NumericUpDown edtInSmevScanDepth;
    private System.Windows.Forms.Label label7;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    } // Dispose

    private void InitializeComponent()
    {
      this.BtnOk = new System.Windows.Forms.Button();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.label5 = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.edtEns403MaxPortion = new System.Windows.Forms.NumericUpDown();
      this.edt6952MaxPortion = new System.Windows.Forms.NumericUpDown();
      this.label1 = new System.Windows.Forms.Label();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.cbAdaptiveZip6952Other = new System.Windows.Forms.CheckBox();
      this.cbAdaptiveZip6952BvsBvd = new System.Windows.Forms.CheckBox();
      this.cbAdaptiveZipEns403 = new System.Windows.Forms.CheckBox();
      this.label2 = new System.Windows.Forms.Label();
      this.groupBox3 = new System.Windows.Forms.GroupBox();
      this.cbSmevMemoryDirCache = new System.Windows.Forms.CheckBox();
      this.label6 = new System.Windows.Forms.Label();
      this.edtInScanTresholdSec = new System.Windows.Forms.NumericUpDown();
      this.edtInSmevScanPeriod = new System.Windows.Forms.NumericUpDown();
      this.label3 = new System.Windows.Forms.Label();
      this.cbLogScanEvents = new System.Windows.Forms.CheckBox();
      this.edtInSmevScanDepth = new System.Windows.Forms.NumericUpDown();
      this.label7 = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.edtEns403MaxPortion)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.edt6952MaxPortion)).BeginInit();
      this.groupBox2.SuspendLayout();
      this.groupBox3.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.edtInScanTresholdSec)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtInSmevScanPeriod)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtInSmevScanDepth)).BeginInit();
      this.SuspendLayout();
      // 
      // BtnOk
      // 
      this.BtnOk.Location = new System.Drawing.Point(266, 435);
      this.BtnOk.Name = "BtnOk";
      this.BtnOk.Size = new System.Drawing.Size(122, 26);
      this.BtnOk.TabIndex = 0;
      this.BtnOk.Text = "Подтвердить";
      this.BtnOk.UseVisualStyleBackColor = true;
      this.BtnOk.Click += new System.EventHandler(this.BtnOk_Click);
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.label5);
      this.groupBox1.Controls.Add(this.label4);
      this.groupBox1.Controls.Add(this.edtEns403MaxPortion);
      this.groupBox1.Controls.Add(this.edt6952MaxPortion);
      this.groupBox1.Controls.Add(this.label1);
      this.groupBox1.Location = new System.Drawing.Point(25, 34);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(281, 145);
      this.groupBox1.TabIndex = 1;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Предельное количество файлов для FNS440_OUT*";
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(6, 61);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(92, 13);
      this.label5.TabIndex = 4;
      this.label5.Text = "СМЭВ: ЕНС 4.0.3";
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(31, 33);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(67, 13);
      this.label4.TabIndex = 3;
      this.label4.Text = "СМЭВ: 6952";
      // 
      // edtEns403MaxPortion
      // 
      this.edtEns403MaxPortion.Location = new System.Drawing.Point(122, 59);
      this.edtEns403MaxPortion.Maximum = new decimal(new int[] { 20000, 0, 0, 0 });
      this.edtEns403MaxPortion.Minimum = new decimal(new int[] { 1000, 0, 0, 0 });
      this.edtEns403MaxPortion.Name = "edtEns403MaxPortion";
      this.edtEns403MaxPortion.Size = new System.Drawing.Size(75, 20);
      this.edtEns403MaxPortion.TabIndex = 2;
      this.edtEns403MaxPortion.Value = new decimal(new int[] { 1000, 0, 0, 0 });
      // 
      // edt6952MaxPortion
      // 
      this.edt6952MaxPortion.Location = new System.Drawing.Point(122, 31);
      this.edt6952MaxPortion.Maximum = new decimal(new int[] { 20000, 0, 0, 0 });
      this.edt6952MaxPortion.Minimum = new decimal(new int[] { 1000, 0, 0, 0 });
      this.edt6952MaxPortion.Name = "edt6952MaxPortion";
      this.edt6952MaxPortion.Size = new System.Drawing.Size(75, 20);
      this.edt6952MaxPortion.TabIndex = 1;
      this.edt6952MaxPortion.Value = new decimal(new int[] { 1000, 0, 0, 0 });
      // 
      // label1
      // 
      this.label1.ForeColor = System.Drawing.Color.Olive;
      this.label1.Location = new System.Drawing.Point(6, 105);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(263, 37);
      this.label1.TabIndex = 0;
      this.label1.Text = "*количество файлов, которое может обработать процедура за одну итерацию правила";
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.cbAdaptiveZip6952Other);
      this.groupBox2.Controls.Add(this.cbAdaptiveZip6952BvsBvd);
      this.groupBox2.Controls.Add(this.cbAdaptiveZipEns403);
      this.groupBox2.Controls.Add(this.label2);
      this.groupBox2.Location = new System.Drawing.Point(312, 34);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(330, 145);
      this.groupBox2.TabIndex = 2;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Оптимальное сжатие Zip-архивов для FNS440_OUT*";
      // 
      // cbAdaptiveZip6952Other
      // 
      this.cbAdaptiveZip6952Other.AutoSize = true;
      this.cbAdaptiveZip6952Other.Location = new System.Drawing.Point(9, 78);
      this.cbAdaptiveZip6952Other.Name = "cbAdaptiveZip6952Other";
      this.cbAdaptiveZip6952Other.Size = new System.Drawing.Size(275, 17);
      this.cbAdaptiveZip6952Other.TabIndex = 4;
      this.cbAdaptiveZip6952Other.Text = "Поток 6952 (кроме выписок, копий док. и PB1/2)";
      this.cbAdaptiveZip6952Other.UseVisualStyleBackColor = true;
      // 
      // cbAdaptiveZip6952BvsBvd
      // 
      this.cbAdaptiveZip6952BvsBvd.AutoSize = true;
      this.cbAdaptiveZip6952BvsBvd.Location = new System.Drawing.Point(9, 55);
      this.cbAdaptiveZip6952BvsBvd.Name = "cbAdaptiveZip6952BvsBvd";
      this.cbAdaptiveZip6952BvsBvd.Size = new System.Drawing.Size(137, 17);
      this.cbAdaptiveZip6952BvsBvd.TabIndex = 3;
      this.cbAdaptiveZip6952BvsBvd.Text = "Поток 6952 - выписки";
      this.cbAdaptiveZip6952BvsBvd.UseVisualStyleBackColor = true;
      // 
      // cbAdaptiveZipEns403
      // 
      this.cbAdaptiveZipEns403.AutoSize = true;
      this.cbAdaptiveZipEns403.Location = new System.Drawing.Point(9, 32);
      this.cbAdaptiveZipEns403.Name = "cbAdaptiveZipEns403";
      this.cbAdaptiveZipEns403.Size = new System.Drawing.Size(184, 17);
      this.cbAdaptiveZipEns403.TabIndex = 2;
      this.cbAdaptiveZipEns403.Text = "Поток ЕНС 4.0.3 (кроме PB1/2)";
      this.cbAdaptiveZipEns403.UseVisualStyleBackColor = true;
      // 
      // label2
      // 
      this.label2.ForeColor = System.Drawing.Color.Olive;
      this.label2.Location = new System.Drawing.Point(6, 105);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(277, 37);
      this.label2.TabIndex = 1;
      this.label2.Text = "*предельный размер zip-архива вычисляется после упаковки всех входящих файлов";
      // 
      // groupBox3
      // 
      this.groupBox3.Controls.Add(this.label7);
      this.groupBox3.Controls.Add(this.edtInSmevScanDepth);
      this.groupBox3.Controls.Add(this.cbSmevMemoryDirCache);
      this.groupBox3.Controls.Add(this.label6);
      this.groupBox3.Controls.Add(this.edtInScanTresholdSec);
      this.groupBox3.Controls.Add(this.edtInSmevScanPeriod);
      this.groupBox3.Controls.Add(this.label3);
      this.groupBox3.Controls.Add(this.cbLogScanEvents);
      this.groupBox3.Location = new System.Drawing.Point(25, 195);
      this.groupBox3.Name = "groupBox3";
      this.groupBox3.Size = new System.Drawing.Size(617, 234);
      this.groupBox3.TabIndex = 3;
      this.groupBox3.TabStop = false;
      this.groupBox3.Text = "Общие параметры взаимодейтсвия со СМЭВ-адаптером Минкомсвязи";
      // 
      // cbSmevMemoryDirCache
      // 
      this.cbSmevMemoryDirCache.AutoSize = true;
      this.cbSmevMemoryDirCache.Location = new System.Drawing.Point(34, 196);
      this.cbSmevMemoryDirCache.Name = "cbSmevMemoryDirCache";
      this.cbSmevMemoryDirCache.Size = new System.Drawing.Size(573, 17);
      this.cbSmevMemoryDirCache.TabIndex = 6;
      this.cbSmevMemoryDirCache.Text = "Кеширование содержимого папок адаптера Минкомсвязи в опер. памяти для более глубого сканирования";
      this.cbSmevMemoryDirCache.UseVisualStyleBackColor = true;
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new System.Drawing.Point(35, 122);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(353, 13);
      this.label6.TabIndex = 5;
      this.label6.Text = "Ограничение времени сканирования входных папок адаптера (сек.)";
      // 
      // edtInScanTresholdSec
      // 
      this.edtInScanTresholdSec.Location = new System.Drawing.Point(407, 120);
      this.edtInScanTresholdSec.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
      this.edtInScanTresholdSec.Minimum = new decimal(new int[] { 15, 0, 0, 0 });
      this.edtInScanTresholdSec.Name = "edtInScanTresholdSec";
      this.edtInScanTresholdSec.Size = new System.Drawing.Size(73, 20);
      this.edtInScanTresholdSec.TabIndex = 4;
      this.edtInScanTresholdSec.Value = new decimal(new int[] { 60, 0, 0, 0 });
      // 
      // edtInSmevScanPeriod
      // 
      this.edtInSmevScanPeriod.Location = new System.Drawing.Point(407, 81);
      this.edtInSmevScanPeriod.Maximum = new decimal(new int[] { 120, 0, 0, 0 });
      this.edtInSmevScanPeriod.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
      this.edtInSmevScanPeriod.Name = "edtInSmevScanPeriod";
      this.edtInSmevScanPeriod.Size = new System.Drawing.Size(73, 20);
      this.edtInSmevScanPeriod.TabIndex = 3;
      this.edtInSmevScanPeriod.Value = new decimal(new int[] { 60, 0, 0, 0 });
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(55, 83);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(333, 13);
      this.label3.TabIndex = 2;
      this.label3.Text = "Интервал между сканированием входных папок адаптера (сек.)";
      // 
      // cbLogScanEvents
      // 
      this.cbLogScanEvents.AutoSize = true;
      this.cbLogScanEvents.Location = new System.Drawing.Point(36, 46);
      this.cbLogScanEvents.Name = "cbLogScanEvents";
      this.cbLogScanEvents.Size = new System.Drawing.Size(352, 17);
      this.cbLogScanEvents.TabIndex = 0;
      this.cbLogScanEvents.Text = "Показывать в журнале моменты сканирования папок адаптера";
      this.cbLogScanEvents.UseVisualStyleBackColor = true;
      // 
      // edtInSmevScanDepth
      // 
      this.edtInSmevScanDepth.Location = new System.Drawing.Point(407, 160);
      this.edtInSmevScanDepth.Maximum = new decimal(new int[] { 45, 0, 0, 0 });
      this.edtInSmevScanDepth.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
      this.edtInSmevScanDepth.Name = "edtInSmevScanDepth";
      this.edtInSmevScanDepth.Size = new System.Drawing.Size(73, 20);
      this.edtInSmevScanDepth.TabIndex = 7;
      this.edtInSmevScanDepth.Value = new decimal(new int[] { 20, 0, 0, 0 });
      this.edtInSmevScanDepth.ValueChanged += new System.EventHandler(this.edtInSmevScanDepth_ValueChanged);
      // 
      // label7
      // 
      this.label7.AutoSize = true;
      this.label7.Location = new System.Drawing.Point(44, 162);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(344, 13);
      this.label7.TabIndex = 8;
      this.label7.Text = "Глубина сканирования информации о Response в БД (дней назад)";
      // 
      // CFromSmevExSettings
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(654, 473);
      this.Controls.Add(this.groupBox3);
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.BtnOk);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "CFromSmevExSettings";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Расширенные настройки СМЭВ";
      this.Load += new System.EventHandler(this.CFromSmevExSettings_Load);
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.edtEns403MaxPortion)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.edt6952MaxPortion)).EndInit();
      this.groupBox2.ResumeLayout(false);
      this.groupBox2.PerformLayout();
      this.groupBox3.ResumeLayout(false);
      this.groupBox3.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.edtInScanTresholdSec)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtInSmevScanPeriod)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtInSmevScanDepth)).EndInit();
      this.ResumeLayout(false);
    } // InitializeComponent
  } // partial class CFromSmevExSettings
} // namespace ixvobex

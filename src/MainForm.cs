/*
 * A window that lists attached devices, opens the chosen one on a background thread and shows each
 * virtual key report by changing the look of a grid of numbered buttons. The device list is filled
 * when the selector's request button is clicked. Start hands the selection to StartReceiving,
 * which creates the device manager, subscribes to its reports and posts Running. Stop hands off to
 * StopReceiving, which unsubscribes, releases the manager and posts Stopped. Worker threads and
 * the UI thread share the deviceManager field, and every status change re-enables controls through
 * OnStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Gardenor.Otd;
using Gardenor.Common.Controls;
using System.Threading;

namespace VirtualKeyTest
{
    public class MainForm : BaseForm
    {
        /// <summary>
        /// One button per table cell in row-major order, so a key value is used directly as the
        /// index.
        /// </summary>
        private Button[] keyButtons;
        /// <summary>
        /// Set and cleared on worker threads and null while nothing is open; StopReceiving and
        /// Dispose read it to know what to release.
        /// </summary>
        private DeviceManager deviceManager;

        public MainForm()
        {
            InitializeComponent();

            // The panel's row and column counts come from its resources, so the grid size is not
            // fixed in code.
            this.keyButtons = new Button[this.mainTableLayoutPanel.ColumnCount * this.mainTableLayoutPanel.RowCount];

            for (int i = 0; i < this.mainTableLayoutPanel.RowCount; ++i)
            {
                for (int j = 0; j < this.mainTableLayoutPanel.ColumnCount; ++j)
                {
                    Button button = new Button();
                    button.Dock = DockStyle.Fill;
                    button.Enabled = false;
                    button.Margin = new Padding();
                    // The label equals the array index the button gets below; with 4 columns, row
                    // 1, column 2 is labelled and stored at 6.
                    button.Text = string.Format("{0}", i * this.mainTableLayoutPanel.ColumnCount + j);
                    // TableLayoutPanel takes the column before the row.
                    this.mainTableLayoutPanel.Controls.Add(button, j, i);

                    this.keyButtons[i * this.mainTableLayoutPanel.ColumnCount + j] = button;
                }
            }
        }

        protected override void OnStatusChanged(BaseForm.StatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                case Status.Stopped:
                    this.deviceComboListControl.Enabled = true;
                    this.startButton.Enabled = true;
                    this.stopButton.Enabled = false;
                    break;

                case Status.Running:
                    this.deviceComboListControl.Enabled = false;
                    this.startButton.Enabled = false;
                    this.stopButton.Enabled = true;
                    break;
            }

            // The base handler runs after the controls are updated for the new status.
            base.OnStatusChanged(e);
        }

        private void deviceComboListControl_RequestButtonClick(object sender, EventArgs e)
        {
            try
            {
                List<KeyValuePair<string, DeviceDescription>> contents = new List<KeyValuePair<string, DeviceDescription>>();

                foreach (var device in DeviceManager.EnumDevices())
                {
                    // A device with no serial number is listed under an empty label.
                    contents.Add(new KeyValuePair<string, DeviceDescription>(device.SN ?? string.Empty, device));
                }

                this.deviceComboListControl.SetContent(contents);
            }
            catch (Exception ex)
            {
                this.ShowMessage(ex.Message);
            }
        }

        private void startButton_Click(object sender, EventArgs e)
        {
            // Start is disabled at once, so a second click before Running is applied opens no
            // second device; StartReceiving sets the status either way.
            if (this.deviceComboListControl.SelectedValue is DeviceDescription)
            {
                this.startButton.Enabled = false;
            }

            // Opening the device runs on a background thread so the window stays responsive, and
            // the thread does not keep the process alive on exit.
            Thread thread = new Thread(this.StartReceiving) { IsBackground = true };
            thread.Start(this.deviceComboListControl.SelectedValue);
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            Thread thread = new Thread(this.StopReceiving) { IsBackground = true };
            thread.Start();
        }

        private void StartReceiving(object param)
        {
            // With no device selected the thread ends here, the status is not changed and Start
            // stays enabled.
            DeviceDescription deviceDescription = param as DeviceDescription;
            if (deviceDescription == null)
            {
                return;
            }

            try
            {
                this.deviceManager = DeviceManager.Create(deviceDescription);
                // The handler is attached before Running is posted.
                this.deviceManager.ReceiveVirtualKey += this.deviceManager_ReceiveVirtualKey;

                // SetStatus changes controls, so it is posted to the UI thread.
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    this.SetStatus(Status.Running);
                }));
            }
            catch (Exception ex)
            {
                this.ShowError(ex.Message, true);

                this.BeginInvoke(new MethodInvoker(() =>
                {
                    try
                    {
                        // A failing Dispose is swallowed so the status is still reset to Stopped.
                        this.deviceManager.Dispose();
                    }
                    catch
                    {
                    }

                    this.SetStatus(Status.Stopped);
                }));
            }
        }

        private void StopReceiving()
        {
            try
            {
                if (this.deviceManager == null)
                {
                    return;
                }

                try
                {
                    // The handler is detached before the device is released.
                    this.deviceManager.ReceiveVirtualKey -= this.deviceManager_ReceiveVirtualKey;
                    this.deviceManager.Dispose();
                    // Clearing the field makes a later Stop or Dispose do nothing.
                    this.deviceManager = null;
                }
                catch
                {
                }

                // Stopped is posted even if the release above threw.
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    this.SetStatus(Status.Stopped);
                }));
            }
            catch (Exception ex)
            {
                this.ShowError(ex.Message, true);
            }
        }

        private void deviceManager_ReceiveVirtualKey(ReportVirtualKeyData obj)
        {
            // Reports arrive on the device's thread; the buttons are changed on the UI thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<ReportVirtualKeyData>(this.deviceManager_ReceiveVirtualKey), obj);
                return;
            }

            // KeyValue is cast directly to an index into keyButtons. A status of 0 gives the
            // standard look and any other value gives the flat look.
            if (obj.KeyStatus == 0)
            {
                this.keyButtons[(int)obj.KeyValue].FlatStyle = FlatStyle.Standard;
            }
            else
            {
                this.keyButtons[(int)obj.KeyValue].FlatStyle = FlatStyle.Flat;
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // A device still receiving when the form closes is let go, as StopReceiving does.
            if (disposing && (this.deviceManager != null))
            {
                this.deviceManager.ReceiveVirtualKey -= this.deviceManager_ReceiveVirtualKey;
                this.deviceManager.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.deviceComboListControl = new Gardenor.Common.Controls.ComboListControl();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mainTableLayoutPanel
            // 
            resources.ApplyResources(this.mainTableLayoutPanel, "mainTableLayoutPanel");
            this.mainTableLayoutPanel.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.mainTableLayoutPanel.Name = "mainTableLayoutPanel";
            // 
            // deviceComboListControl
            // 
            resources.ApplyResources(this.deviceComboListControl, "deviceComboListControl");
            this.deviceComboListControl.Name = "deviceComboListControl";
            this.deviceComboListControl.RequestButtonClick += new System.EventHandler(this.deviceComboListControl_RequestButtonClick);
            // 
            // startButton
            // 
            resources.ApplyResources(this.startButton, "startButton");
            this.startButton.Name = "startButton";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // stopButton
            // 
            resources.ApplyResources(this.stopButton, "stopButton");
            this.stopButton.Name = "stopButton";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.deviceComboListControl);
            this.Controls.Add(this.mainTableLayoutPanel);
            this.Name = "MainForm";
            this.Controls.SetChildIndex(this.mainTableLayoutPanel, 0);
            this.Controls.SetChildIndex(this.deviceComboListControl, 0);
            this.Controls.SetChildIndex(this.startButton, 0);
            this.Controls.SetChildIndex(this.stopButton, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// FixedSize keeps the panel from adding cells, so the cells stay one-to-one with
        /// keyButtons.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel mainTableLayoutPanel;
        private Gardenor.Common.Controls.ComboListControl deviceComboListControl;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.Button stopButton;
    }
}

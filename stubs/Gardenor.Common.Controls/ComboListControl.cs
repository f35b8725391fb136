// Stand-in for the Gardenor.Common.Controls library, which cannot be had here: a drop-down list
// with a request button beside it, with only the members that MainForm uses.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Gardenor.Common.Controls
{
    public class ComboListControl : UserControl
    {
        private ComboBox comboBox = new ComboBox();
        private Button requestButton = new Button();

        public ComboListControl()
        {
            this.comboBox.Dock = DockStyle.Fill;
            this.comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox.DisplayMember = "Key";
            this.comboBox.ValueMember = "Value";
            this.requestButton.Dock = DockStyle.Right;
            this.requestButton.Text = "...";
            this.requestButton.Width = 30;
            this.requestButton.Click += (sender, e) =>
            {
                EventHandler handler = this.RequestButtonClick;
                if (handler != null)
                {
                    handler(this, e);
                }
            };
            this.Controls.Add(this.comboBox);
            this.Controls.Add(this.requestButton);
        }

        public event EventHandler RequestButtonClick;

        /// <summary>
        /// The value of the chosen item, or null while nothing is chosen.
        /// </summary>
        public object SelectedValue
        {
            get
            {
                return this.comboBox.SelectedValue;
            }
        }

        /// <summary>
        /// Replaces the items; each is shown by its key.
        /// </summary>
        public void SetContent<T>(List<KeyValuePair<string, T>> contents)
        {
            this.comboBox.DataSource = contents;
        }
    }
}

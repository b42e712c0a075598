/*
 * The dialog for a new or an edited task: 名称, 详情, 开始, 结束, 完成 and 颜色 (one of the eight
 * colours of WidgetForm.Palette). Ask returns a fresh TaskItem that keeps the edited task's Id, so
 * the window can put it in place of the original in the full list, or null when cancelled; a new
 * task has a null Id, and the server gives it one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlriLin
{
    /// <summary>
    /// Builds a fixed-size modal form whose controls start from the given task's values, or from
    /// defaults when the task is null. AddRow places each labelled control in a column at x 70. Ask
    /// shows the form and reads the controls back only after OK, into a new TaskItem. The passed
    /// task is never modified. The only state kept outside the controls is the captured id, and all
    /// values are read before the using block disposes the form.
    /// </summary>
    internal sealed class TaskDialog : Form
    {
        /// <summary>
        /// Captured once from the task passed in and copied into Ask's result unchanged, so the
        /// caller can match the edit by Id.
        /// </summary>
        private readonly string id;
        internal readonly TextBox nameBox = new TextBox();
        internal readonly TextBox detailBox = new TextBox();
        internal readonly DateTimePicker startPicker = new DateTimePicker();
        internal readonly DateTimePicker endPicker = new DateTimePicker();
        internal readonly CheckBox doneBox = new CheckBox();
        internal readonly RadioButton[] colorButtons = new RadioButton[8];
        internal readonly Button okButton = new Button();

        public TaskDialog(TaskItem task)
        {
            Text = task == null ? "新建任务" : "编辑任务";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 310);

            // 新任务默认从下一个整点开始，长一小时
            DateTime next = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            id = task == null ? null : task.Id;
            nameBox.Text = task == null ? "" : task.Name;
            detailBox.Text = task == null ? "" : task.Detail;
            detailBox.Multiline = true;
            detailBox.AcceptsReturn = true;
            detailBox.ScrollBars = ScrollBars.Vertical;
            // Both pickers use the same minute-precision format, so seconds are neither shown nor
            // edited.
            foreach (DateTimePicker picker in new[] { startPicker, endPicker })
            {
                picker.Format = DateTimePickerFormat.Custom;
                picker.CustomFormat = "yyyy-MM-dd HH:mm";
            }
            startPicker.Value = task == null ? next : task.LocalStart;
            endPicker.Value = task == null ? next.AddHours(1) : task.LocalEnd;
            doneBox.Text = "已完成";
            doneBox.Checked = task != null && task.Done;

            AddRow("名称", nameBox, 14, 24);
            AddRow("详情", detailBox, 46, 72);
            AddRow("开始", startPicker, 128, 24);
            AddRow("结束", endPicker, 160, 24);
            AddRow("完成", doneBox, 192, 24);
            Controls.Add(new Label { Text = "颜色", AutoSize = true, Location = new Point(14, 228) });
            for (int i = 0; i < colorButtons.Length; i++)
            {
                // Buttons sharing one parent act as a single radio group, so checking one clears
                // the rest. The button whose index equals the task's ColorIndex starts checked,
                // and a new task starts on colour 0.
                colorButtons[i] = new RadioButton
                {
                    Appearance = Appearance.Button, BackColor = WidgetForm.Palette[i], FlatStyle = FlatStyle.Flat,
                    Bounds = new Rectangle(70 + i * 32, 224, 26, 24),
                    Checked = i == (task == null ? 0 : task.ColorIndex)
                };
                Controls.Add(colorButtons[i]);
            }

            okButton.Text = "确定";
            okButton.DialogResult = DialogResult.OK;
            okButton.SetBounds(166, 268, 80, 28);
            Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            cancelButton.SetBounds(252, 268, 80, 28);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// The label sits 4 px below the control's top so its text lines up with a one-line box.
        /// Every control is 256 px wide at x 70, and only the height varies per row.
        /// </summary>
        private void AddRow(string label, Control box, int top, int height)
        {
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(14, top + 4) });
            box.SetBounds(70, top, 256, height);
            Controls.Add(box);
        }

        /// <summary>
        /// Returns null for any result other than OK, which only the 确定 button or Enter (through
        /// AcceptButton) gives. Cancel, Esc and the close box all give null.
        /// </summary>
        public static TaskItem Ask(IWin32Window owner, TaskItem task)
        {
            using (TaskDialog dialog = new TaskDialog(task))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                // The index of the checked button is the palette index. FindIndex gives -1 if no
                // button is checked.
                int ci = Array.FindIndex(dialog.colorButtons, b => b.Checked);
                // DateTimeOffset built from the picker values takes them as local time, so Start
                // and End hold Unix milliseconds of that local moment.
                return new TaskItem
                {
                    Id = dialog.id,
                    Name = dialog.nameBox.Text,
                    Detail = dialog.detailBox.Text,
                    Start = new DateTimeOffset(dialog.startPicker.Value).ToUnixTimeMilliseconds(),
                    End = new DateTimeOffset(dialog.endPicker.Value).ToUnixTimeMilliseconds(),
                    Done = dialog.doneBox.Checked,
                    Ci = ci,
                    ColorIndex = ci
                };
            }
        }
    }
}

/*
 * Shows a modal dialog listing titles sorted by number in a checkbox list, pre-checks those whose
 * numbers appear in the optional preselection, and copies the checked titles into SelectedTitles
 * when Select is clicked. Callers read SelectedTitles after ShowDialog returns OK; it stays null
 * if the dialog is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace AutoRipper
{

    public class EpisodeSelectionForm : Form
    {
        private CheckedListBox checkedListBox;
        private Button selectButton, cancelButton;
        private Label instructionLabel;
        public List<TitleInfo> SelectedTitles { get; private set; }

        public EpisodeSelectionForm(List<TitleInfo> titles, string instruction, List<int> preselectedTitles = null)
        {
            // Must run before SetupForm, which writes into the label and list created here.
            InitializeComponent();
            SetupForm(titles, instruction, preselectedTitles);
        }

        private void InitializeComponent()
        {
            this.Text = "Select Titles";
            this.Width = 900;
            this.Height = 500;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
        
            instructionLabel = new Label { Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(860, 30), Text = "Select titles to include:" };
            checkedListBox = new CheckedListBox { Location = new System.Drawing.Point(10, 50), Size = new System.Drawing.Size(860, 350), CheckOnClick = true, HorizontalScrollbar = true };
            selectButton = new Button { Text = "Select", Location = new System.Drawing.Point(690, 420), Size = new System.Drawing.Size(90, 30), DialogResult = DialogResult.OK };
            cancelButton = new Button { Text = "Cancel", Location = new System.Drawing.Point(790, 420), Size = new System.Drawing.Size(80, 30), DialogResult = DialogResult.Cancel };
        
            this.Controls.Add(instructionLabel);
            this.Controls.Add(checkedListBox);
            this.Controls.Add(selectButton);
            this.Controls.Add(cancelButton);
            this.AcceptButton = selectButton;
            this.CancelButton = cancelButton;
        }

        private static string StripHtml(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            return Regex.Replace(input, "<.*?>", " ").Trim();
        }

        private void SetupForm(List<TitleInfo> titles, string instruction, List<int> preselectedTitles)
        {
            instructionLabel.Text = instruction;
            foreach (var title in titles.OrderBy(t => t.TitleNumber))
            {
                // Items.Add returns the new row's index, which is used to check that same row.
                int idx = checkedListBox.Items.Add(title);
                if (preselectedTitles != null && preselectedTitles.Contains(title.TitleNumber))
                {
                    checkedListBox.SetItemChecked(idx, true);
                }
            }

            selectButton.Click += (s, e) =>
            {
                // This handler runs before the OK result closes the dialog, so the list is filled
                // when ShowDialog returns.
                SelectedTitles = checkedListBox.CheckedItems.Cast<TitleInfo>().ToList();
            };
        }
    }

}

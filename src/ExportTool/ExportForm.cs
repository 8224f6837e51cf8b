/*
 * Window that runs the two exports of one ExportTask made with the form: each click first copies
 * the folder text box into that task, then starts the export on a new thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ExportTool
{
    public partial class ExportForm : Form
    {
        private ExportTask task;

        public ExportForm()
        {
            InitializeComponent();

            task = new ExportTask();
            txtOutputFolder.Text = task.OutputFolder;
        }

        private void btnSmExport_Click(object sender, EventArgs e)
        {
            task.OutputFolder = txtOutputFolder.Text;
            // Not joined, so the click handler returns at once.
            new Thread(task.executeBackup).Start();
        }

        private void btnRsExport_Click(object sender, EventArgs e)
        {
            task.OutputFolder = txtOutputFolder.Text;
            new Thread(task.executeRsBackup).Start();
        }
    }
}

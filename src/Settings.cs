using System;
using System.Windows.Forms;
using System.Xml;

namespace Configurator
{
    /// <summary>
    /// Edits the values of a configuration file. Validation stays in PairingTool.LoadConfigFile,
    /// which runs again after OK.
    /// </summary>
    public partial class Settings : Form
    {
        private string FileName;
        private XmlDocument XmlDoc = new XmlDocument();

        public Settings(string fileName)
        {
            InitializeComponent();
            FileName = fileName;
            try
            {
                XmlDoc.Load(fileName);
            }
            catch (Exception)
            {
                // An empty name, a missing file or bad XML: the caller does not show the editor.
                this.DialogResult = DialogResult.Abort;
                return;
            }

            foreach (XmlNode node in XmlDoc.SelectNodes("/Data/Meter_Parameters/* | /Data/Display_Parameters/*"))
            {
                int row = this.grd_Settings.Rows.Add(node.Name, node.InnerText);
                this.grd_Settings.Rows[row].Tag = node;
            }
        }

        private void btn_OK_Click(object sender, EventArgs e)
        {
            this.grd_Settings.EndEdit();
            foreach (DataGridViewRow row in this.grd_Settings.Rows)
            {
                ((XmlNode)row.Tag).InnerText = Convert.ToString(row.Cells[1].Value);
            }
            XmlDoc.Save(FileName);
            this.DialogResult = DialogResult.OK;
        }
    }
}

/*
 * A window for editing, running, saving and loading a sequence of commands held in an eight-column
 * grid: function number, five command fields, a delay and a comment. Choosing a function number
 * fills the five command fields from MainForm.GetCmdLine, unless the row already has values.
 * Running the sequence happens on a thread-pool thread: for each row it marshals to the UI thread
 * to join columns 1 to 5 with semicolons and write that line to the serial port, then sleeps for
 * the row's delay. Saving and loading go through cmdList, which holds the rows as command structs
 * and is serialized with XmlSerializer.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace MicroBit
{
    public class Parcours : System.Windows.Forms.Form
    {
        /// <summary>
        /// Supplies the Moves list used to prefill the grid when the window opens.
        /// </summary>
        private MainForm _mainForm;
        /// <summary>
        /// Staging buffer between the grid and the XML file; it is refilled on save and filled or
        /// extended on load.
        /// </summary>
        public List<command> cmdList;

        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonExec;
        private System.Windows.Forms.Button buttonSaveSeq;
        private System.Windows.Forms.Button buttonLoadSeq;
        private System.IO.Ports.SerialPort serialPort2;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Button buttonErase;
        private System.Windows.Forms.Button buttonEraseRows;
        private System.Windows.Forms.Button buttonInsertRow;
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// One grid row, with one field per column in column order 0 to 7; XmlSerializer writes
        /// each public field as an element.
        /// </summary>
        public struct command
        {
            public string cmd;
            public string LeftEngine;
            public string RightEngine;
            public string timeout;
            public string LeftRGB;
            public string RightRGB;
            public string duration;
            public string comment;
        }

        /// <summary>
        /// Builds the columns in code, and their order matters because every other method addresses
        /// cells by column index.
        /// </summary>
        public Parcours(MainForm mainForm)
        {
            _mainForm = mainForm;
            InitializeComponent();
            cmdList = new List<command>();
            // Function choices "1" to "9"; fillDetails subtracts one to get the zero-based index
            // that GetCmdLine takes.
            DataGridViewComboBoxColumn colFn = new DataGridViewComboBoxColumn();
            colFn.Items.Add("1");
            colFn.Items.Add("2");
            colFn.Items.Add("3");
            colFn.Items.Add("4");
            colFn.Items.Add("5");
            colFn.Items.Add("6");
            colFn.Items.Add("7");
            colFn.Items.Add("8");
            colFn.Items.Add("9");
            colFn.HeaderText = "Fn";
            colFn.Name = "cmbFunction";
            

            DataGridViewTextBoxColumn colLeftEngine = new DataGridViewTextBoxColumn();
            colLeftEngine.HeaderText = "M l";

            DataGridViewTextBoxColumn colRightEngine = new DataGridViewTextBoxColumn();
            colRightEngine.HeaderText = "M r";

            DataGridViewTextBoxColumn colTimeout = new DataGridViewTextBoxColumn();
            colTimeout.HeaderText = "Dur";

            DataGridViewTextBoxColumn colLeftRGB = new DataGridViewTextBoxColumn();
            colLeftRGB.HeaderText = "C l";

            DataGridViewTextBoxColumn colRightRGB = new DataGridViewTextBoxColumn();
            colRightRGB.HeaderText = "C r";

            DataGridViewTextBoxColumn colDuration = new DataGridViewTextBoxColumn();
            colDuration.HeaderText = "Dauer";
            colDuration.Name = "txtDuration";

            
            
            DataGridViewTextBoxColumn colComment = new DataGridViewTextBoxColumn();
            colComment.HeaderText = "Kommentar";
            colComment.Name = "txtComment";

            dataGridView1.Columns.Add(colFn);
            dataGridView1.Columns.Add(colLeftEngine);
            dataGridView1.Columns.Add(colRightEngine);
            dataGridView1.Columns.Add(colTimeout);
            dataGridView1.Columns.Add(colLeftRGB);
            dataGridView1.Columns.Add(colRightRGB);
            dataGridView1.Columns.Add(colDuration);
            dataGridView1.Columns.Add(colComment);
            for (int i = 0; i < 4; i++)     
                dataGridView1.Columns[i].Width = 30;
            dataGridView1.Columns[4].Width = 60;
            dataGridView1.Columns[5].Width = 60;
            dataGridView1.Columns[6].Width = 40;
            dataGridView1.Columns[7].Width = 130;



            // Prefills from MainForm.Moves before the handlers below are attached, so these writes
            // do not trigger fillDetails.
            if (_mainForm.Moves.Count != 0)
            {
                fillGridView();
            }

            dataGridView1.CellValueChanged += new DataGridViewCellEventHandler(dataGridView1_CellValueChanged);
            dataGridView1.CurrentCellDirtyStateChanged += new EventHandler(dataGridView1_CurrentCellDirtyStateChanged);
           
        }

        /// <summary>
        /// Without this commit, a combo-box selection would only raise CellValueChanged once the
        /// cell loses focus.
        /// </summary>
        void dataGridView1_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dataGridView1.IsCurrentCellDirty)
            {
                // This fires the cell value changed handler below
                dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
 
        }

        /// <summary>
        /// Runs for an edit in any column, but always reads the function combo in column 0. Details
        /// are filled only while column 1 is empty, so changing the function later keeps the user's
        /// values. Example: choosing "3" on a fresh row calls fillDetails(3, row), which reads
        /// GetCmdLine(2).
        /// </summary>
        void dataGridView1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {

            DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)dataGridView1.Rows[e.RowIndex].Cells[0];

            if (cell.Value != null)
            {
                // Safe to parse because the combo offers only digit strings.
                int fn = int.Parse((string)cell.Value);
                int row = e.RowIndex;

                if (dataGridView1[1, row].Value == null) 
                    fillDetails(fn, row);
                
                dataGridView1.Invalidate(); 
            }

        }

        /// <summary>
        /// Copies the first five semicolon-separated parts of the function's command line into
        /// columns 1 to 5; the line must have at least five parts.
        /// </summary>
        private void fillDetails(int fn, int row)
        {
            string[] values = MainForm.GetCmdLine(fn - 1).Split(';');

            for (int i = 0; i < 5; i++)
            {
                dataGridView1[i + 1, row].Value = values[i];
            }
        }


        /// <summary>
        /// Each Rows.Add lands before the grid's trailing new-row placeholder, so the added row is
        /// at Count - 2. move.step is zero-based: step 0 is shown as "1", and fillDetails turns
        /// that back into GetCmdLine(0).
        /// </summary>
        private void fillGridView() 
        {
            for (int i = 0; i < _mainForm.Moves.Count; i++)
            {
                MainForm.moveItem move = _mainForm.Moves[i];
                dataGridView1.Rows.Add(1);

                dataGridView1[0, dataGridView1.Rows.Count - 2].Value = (move.step+1).ToString();
                
                dataGridView1[6, dataGridView1.Rows.Count - 2].Value = move.duration.ToString();
                fillDetails(move.step + 1, dataGridView1.Rows.Count - 2);
                
            }
        }

        /// <summary>
        /// Runs Play off the UI thread so the window stays responsive during the per-row sleeps.
        /// </summary>
        private void buttonExec_Click(object sender, EventArgs e)
        {
           
           ThreadPool.QueueUserWorkItem(new WaitCallback(Play));

        }

        /// <summary>
        /// The loop stops before the last row, which is the placeholder for new input; the
        /// WaitCallback argument is not used.
        /// </summary>
        public void Play(object dummy)
        {
            int i = 0;
           
            
            while (i < dataGridView1.Rows.Count - 1)
            {
                try
                {
                    // Reading cells and writing to the port both happen on the UI thread through
                    // Invoke. Invoke is synchronous, so the captured i is still the current row.
                    MethodInvoker mi = new MethodInvoker(() =>
                    {
                        StringBuilder data = new StringBuilder();
                        // Joins columns 1 to 5 with ';' and then drops the trailing separator. For
                        // example, values a, b, c, d, e give "a;b;c;d;e". An empty cell appends
                        // nothing, which leaves an empty field.
                        for (int j = 1; j < 6; j++)
                        {
                            data.Append((string)dataGridView1[j, i].Value);
                            data.Append(';');
                        }
                        data.Length--;
                        // The port is opened and closed once for each row.
                        serialPort2.Open();
                        serialPort2.WriteLine(data.ToString());
                        serialPort2.Close();

                    }
                    );
                    this.Invoke(mi);
                   
                    // Column 6 holds the delay in milliseconds. An empty or non-numeric value
                    // throws, which is caught below and stops the run.
                    Thread.Sleep(int.Parse((string)dataGridView1[6, i].Value));
                    
                }
                catch (Exception ex)
                {
                    // Reports the 1-based row number and the innermost error message, then ends
                    // playback.
                    MessageBox.Show("Zeile " + (i + 1) + ": " + ex.GetBaseException().Message, "Parcours");
                    break;
                }

                i++;
            }
            
        }

        /// <summary>
        /// Copies every row except the new-row placeholder into cmdList before the dialog opens. If
        /// the dialog is cancelled, cmdList is still updated but no file is written.
        /// </summary>
        private void buttonSaveSeq_Click(object sender, EventArgs e)
        {
            cmdList.Clear();
            for (int i = 0; i < dataGridView1.Rows.Count - 1; i++)
            {
                command c = new command();
                c.cmd = (string)dataGridView1[0, i].Value;
                c.LeftEngine = (string)dataGridView1[1, i].Value;
                c.RightEngine = (string)dataGridView1[2, i].Value;
                c.timeout = (string)dataGridView1[3, i].Value;
                c.LeftRGB = (string)dataGridView1[4, i].Value;
                c.RightRGB = (string)dataGridView1[5, i].Value;
                c.duration = (string)dataGridView1[6, i].Value;
                c.comment = (string)dataGridView1[7, i].Value;

                cmdList.Add(c);
            }
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                saveParcours(cmdList, saveFileDialog1.FileName);
            }
        
        
        }

        /// <summary>
        /// The value-changed handler is detached while rows are filled. Otherwise, setting column 0
        /// while column 1 is still empty would pull the function's template values into the row.
        /// Removing a new delegate instance works because delegates compare by target and method.
        /// </summary>
        private void buttonLoadSeq_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
                return;
            dataGridView1.CellValueChanged -= new DataGridViewCellEventHandler(dataGridView1_CellValueChanged);
            // With the checkbox ticked, loaded commands are appended after the existing rows;
            // otherwise the grid and cmdList are replaced.
            if (!checkBox1.Checked)
            {
                dataGridView1.Rows.Clear();
                cmdList.Clear();
            }
            // Marks where the newly read commands start, so only they are added to the grid.
            int first = cmdList.Count;
            cmdList.AddRange(readParcours(openFileDialog1.FileName));
            for (int i = first; i < cmdList.Count; i++)
            {
                command c = cmdList[i];
                dataGridView1.Rows.Add(1);

                dataGridView1[0, dataGridView1.Rows.Count - 2].Value = c.cmd;
                dataGridView1[1, dataGridView1.Rows.Count - 2].Value = c.LeftEngine;
                dataGridView1[2, dataGridView1.Rows.Count - 2].Value = c.RightEngine;
                dataGridView1[3, dataGridView1.Rows.Count - 2].Value = c.timeout;
                dataGridView1[4, dataGridView1.Rows.Count - 2].Value = c.LeftRGB;
                dataGridView1[5, dataGridView1.Rows.Count - 2].Value = c.RightRGB;
                dataGridView1[6, dataGridView1.Rows.Count - 2].Value = c.duration;
                dataGridView1[7, dataGridView1.Rows.Count - 2].Value = c.comment;
            }
            dataGridView1.CellValueChanged += new DataGridViewCellEventHandler(dataGridView1_CellValueChanged);
        }

        /// <summary>
        /// Writes the list as XML and replaces any existing file at that path.
        /// </summary>
        private void saveParcours(List<command> theList, string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<command>));

            TextWriter textWriter = new StreamWriter(fileName);
            
            serializer.Serialize(textWriter, theList);
            
            textWriter.Close();

        }

       
        /// <summary>
        /// If deserialization fails, the error is shown and an empty list is returned, so the load
        /// adds no rows.
        /// </summary>
        private List<command> readParcours(string filename)
        {
            List<command> ls = new List<command>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<command>));
            serializer.UnknownNode += new
            XmlNodeEventHandler(serializer_UnknownNode);
            serializer.UnknownAttribute += new
            XmlAttributeEventHandler(serializer_UnknownAttribute);

            FileStream fileStream = new FileStream(filename, FileMode.Open);
            try
            {
                ls = (List<command>)serializer.Deserialize(fileStream);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Parcours");
            }
            fileStream.Close();
            return ls;
        }

        /// <summary>
        /// Elements the serializer does not recognise are logged to the console, and
        /// deserialization continues.
        /// </summary>
        private void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            Console.WriteLine("Unknown Node:" + e.Name + "\t" + e.Text);
        }

        private void serializer_UnknownAttribute(object sender,
        XmlAttributeEventArgs e)
        {
            System.Xml.XmlAttribute attr = e.Attr;
            Console.WriteLine("Unknown attribute " +
            attr.Name + "='" + attr.Value + "'");
        }

       
        private void buttonErase_Click(object sender, EventArgs e)
        {
            dataGridView1.Rows.Clear();
        }

        /// <summary>
        /// The new-row placeholder cannot be removed, so it is skipped even when it is selected.
        /// </summary>
        private void buttonEraseRows_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow r in dataGridView1.SelectedRows)
            {
                if (!r.IsNewRow)
                    dataGridView1.Rows.RemoveAt(r.Index);
            }
        }

       

        /// <summary>
        /// Inserts one empty row at the index of SelectedRows[0], which pushes that row down;
        /// nothing happens if no row is selected.
        /// </summary>
        private void buttonInsertRow_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                dataGridView1.Rows.Insert(dataGridView1.SelectedRows[0].Index, 1);
            }
        }

       


        /// <summary>
        /// Closes the port if it was left open, for example when a write in Play throws between
        /// Open and Close.
        /// </summary>
        private void Parcours_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (serialPort2.IsOpen)
                serialPort2.Close();
        }

        /// <summary>
        /// Disposes the designer components, which include the serial port and the image list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the layout and the serial port (COM3, 115200 baud); the data columns are added
        /// later, in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Parcours));
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonExec = new System.Windows.Forms.Button();
            this.buttonSaveSeq = new System.Windows.Forms.Button();
            this.buttonLoadSeq = new System.Windows.Forms.Button();
            this.serialPort2 = new System.IO.Ports.SerialPort(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.buttonErase = new System.Windows.Forms.Button();
            this.buttonEraseRows = new System.Windows.Forms.Button();
            this.buttonInsertRow = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(31, 41);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(453, 487);
            this.dataGridView1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(31, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Sequenz definieren";
            // 
            // buttonExec
            // 
            this.buttonExec.Location = new System.Drawing.Point(520, 44);
            this.buttonExec.Name = "buttonExec";
            this.buttonExec.Size = new System.Drawing.Size(120, 23);
            this.buttonExec.TabIndex = 2;
            this.buttonExec.Text = "Ausführen";
            this.buttonExec.UseVisualStyleBackColor = true;
            this.buttonExec.Click += new System.EventHandler(this.buttonExec_Click);
            // 
            // buttonSaveSeq
            // 
            this.buttonSaveSeq.Location = new System.Drawing.Point(520, 86);
            this.buttonSaveSeq.Name = "buttonSaveSeq";
            this.buttonSaveSeq.Size = new System.Drawing.Size(120, 23);
            this.buttonSaveSeq.TabIndex = 3;
            this.buttonSaveSeq.Text = "Speichern";
            this.buttonSaveSeq.UseVisualStyleBackColor = true;
            this.buttonSaveSeq.Click += new System.EventHandler(this.buttonSaveSeq_Click);
            // 
            // buttonLoadSeq
            // 
            this.buttonLoadSeq.Location = new System.Drawing.Point(520, 255);
            this.buttonLoadSeq.Name = "buttonLoadSeq";
            this.buttonLoadSeq.Size = new System.Drawing.Size(120, 23);
            this.buttonLoadSeq.TabIndex = 4;
            this.buttonLoadSeq.Text = "Laden";
            this.buttonLoadSeq.UseVisualStyleBackColor = true;
            this.buttonLoadSeq.Click += new System.EventHandler(this.buttonLoadSeq_Click);
            // 
            // serialPort2
            // 
            this.serialPort2.BaudRate = 115200;
            this.serialPort2.PortName = "COM3";
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "RotLeft1.bmp");
            this.imageList1.Images.SetKeyName(1, "ArrowUp.bmp");
            this.imageList1.Images.SetKeyName(2, "RotRight1.bmp");
            this.imageList1.Images.SetKeyName(3, "ArrowLeft.bmp");
            this.imageList1.Images.SetKeyName(4, "Stop.bmp");
            this.imageList1.Images.SetKeyName(5, "ArrowRight.bmp");
            this.imageList1.Images.SetKeyName(6, "RotRight2.bmp");
            this.imageList1.Images.SetKeyName(7, "ArrowDown.bmp");
            this.imageList1.Images.SetKeyName(8, "RotLeft2.bmp");
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "xml";
            this.saveFileDialog1.Filter = "XML-Dateien|*.xml|Alle Dateien|*.*";
            this.saveFileDialog1.InitialDirectory = "D:\\\\";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "xml";
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "XML-Dateien|*.xml|Alle dateien|*.*";
            this.openFileDialog1.InitialDirectory = "D:\\\\";
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(520, 299);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(71, 17);
            this.checkBox1.TabIndex = 5;
            this.checkBox1.Text = "Ergänzen";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // buttonErase
            // 
            this.buttonErase.Location = new System.Drawing.Point(520, 128);
            this.buttonErase.Name = "buttonErase";
            this.buttonErase.Size = new System.Drawing.Size(120, 23);
            this.buttonErase.TabIndex = 6;
            this.buttonErase.Text = "Liste löschen";
            this.buttonErase.UseVisualStyleBackColor = true;
            this.buttonErase.Click += new System.EventHandler(this.buttonErase_Click);
            // 
            // buttonEraseRows
            // 
            this.buttonEraseRows.Location = new System.Drawing.Point(520, 171);
            this.buttonEraseRows.Name = "buttonEraseRows";
            this.buttonEraseRows.Size = new System.Drawing.Size(120, 23);
            this.buttonEraseRows.TabIndex = 7;
            this.buttonEraseRows.Text = "Zeile(n) löschen";
            this.buttonEraseRows.UseVisualStyleBackColor = true;
            this.buttonEraseRows.Click += new System.EventHandler(this.buttonEraseRows_Click);
            // 
            // buttonInsertRow
            // 
            this.buttonInsertRow.Location = new System.Drawing.Point(520, 216);
            this.buttonInsertRow.Name = "buttonInsertRow";
            this.buttonInsertRow.Size = new System.Drawing.Size(120, 23);
            this.buttonInsertRow.TabIndex = 8;
            this.buttonInsertRow.Text = "Zeile einfügen";
            this.buttonInsertRow.UseVisualStyleBackColor = true;
            this.buttonInsertRow.Click += new System.EventHandler(this.buttonInsertRow_Click);
            // 
            // Parcours
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(716, 562);
            this.Controls.Add(this.buttonInsertRow);
            this.Controls.Add(this.buttonEraseRows);
            this.Controls.Add(this.buttonErase);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.buttonLoadSeq);
            this.Controls.Add(this.buttonSaveSeq);
            this.Controls.Add(this.buttonExec);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataGridView1);
            this.Name = "Parcours";
            this.Text = "Parcours";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Parcours_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}

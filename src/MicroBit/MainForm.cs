/*
 * Nine numbered drive buttons each turn an entry of a settings list into a semicolon-joined
 * command line, write it to a serial port and append a timed move to Moves. The constructor loads
 * that list from an XML file beside the executable into a static field. The combo box shows each
 * entry with its button's image and puts the chosen entry in the property grid for editing.
 * Closing the form writes the list back, so edits reach the next window.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

namespace MicroBit
{
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Static, so GetCmdLine and every instance share it, and each new MainForm replaces it.
        /// Index n holds the settings of the button labelled n+1.
        /// </summary>
        private static List<CuteBotSettingsItem> fnSettings;
        private static string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CuteBotSettings.xml");
        /// <summary>
        /// Each drive click appends one entry; its duration starts as the function's configured
        /// delay and is replaced by the real gap once the next click arrives.
        /// </summary>
        public List<moveItem> Moves;
        /// <summary>
        /// Time of the previous click; it is read only when Moves already holds an entry.
        /// </summary>
        private DateTime lastMove;

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button9;
        private ImageCombo imageCombo1;
        private System.Windows.Forms.PropertyGrid propertyGrid1;
        private System.Windows.Forms.Button buttonParcours;
        private System.IO.Ports.SerialPort serialPort1;
        private System.ComponentModel.IContainer components = null;


        public class moveItem
        {
            public int step;
            public int duration;
        }

        public MainForm()
        {
            InitializeComponent();
            Moves = new List<moveItem>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<CuteBotSettingsItem>));
            // FileMode.Open throws if the settings file is absent, so the form cannot be
            // constructed without it.
            FileStream fileStream = new FileStream(settingsFile, FileMode.Open);
            fnSettings = (List<CuteBotSettingsItem>)serializer.Deserialize(fileStream);
            fileStream.Close();
        }

        /// <summary>
        /// Field order is lE;rE;delay;LColor;RColor. fnSettings must already be loaded by a
        /// MainForm constructor, and fn outside the list throws.
        /// </summary>
        public static string GetCmdLine(int fn)
        {
            CuteBotSettingsItem s = fnSettings[fn];
            return s.lE + ";" + s.rE + ";" + s.delay + ";" + s.LColor + ";" + s.RColor;
        }

        private void buttonFn_Click(object sender, EventArgs e)
        {
            // Button captions "1".."9" map to indexes 0..8.
            int fn = int.Parse(((Button)sender).Text) - 1;
            // Port failures are swallowed, so the move is still recorded when no robot is
            // attached.
            try
            {
                serialPort1.Open();
                serialPort1.WriteLine(GetCmdLine(fn));
                serialPort1.Close();
            }
            catch (Exception)
            { }

            DateTime now = DateTime.Now;
            // Example: a click at t=0 adds a move with its delay; a click 300 ms later sets that
            // move's duration to 300 and adds a new one. The last move keeps its configured delay.
            if (Moves.Count != 0)
                Moves[Moves.Count - 1].duration = (int)(now - lastMove).TotalMilliseconds;
            lastMove = now;

            moveItem m = new moveItem();
            m.step = fn;
            // delay is stored as text and must parse as an integer, or the click throws after
            // sending.
            m.duration = int.Parse(fnSettings[fn].delay);
            Moves.Add(m);
        }

        private void imageCombo1_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0)
                return;
            // Relies on control names: combo item i pairs with the control named "button" + (i+1).
            Button b = (Button)this.Controls["button" + (e.Index + 1)];
            e.Graphics.DrawImage(b.Image, e.Bounds.Left, e.Bounds.Top, e.Bounds.Height, e.Bounds.Height);
            e.Graphics.DrawString(b.Text, e.Font, new SolidBrush(e.ForeColor), e.Bounds.Left + e.Bounds.Height + 4, e.Bounds.Top);
        }

        private void imageCombo1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The grid edits the same object that fnSettings holds, so a change affects the next
            // GetCmdLine call at once.
            propertyGrid1.SelectedObject = fnSettings[imageCombo1.SelectedIndex];
        }

        private void buttonParcours_Click(object sender, EventArgs e)
        {
            new Parcours(this).Show();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (serialPort1.IsOpen)
                serialPort1.Close();

            XmlSerializer serializer = new XmlSerializer(typeof(List<CuteBotSettingsItem>));
            // Overwrites the settings file with the possibly edited list.
            TextWriter textWriter = new StreamWriter(settingsFile);
            serializer.Serialize(textWriter, fnSettings);
            textWriter.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.button9 = new System.Windows.Forms.Button();
            this.imageCombo1 = new MicroBit.ImageCombo();
            this.propertyGrid1 = new System.Windows.Forms.PropertyGrid();
            this.buttonParcours = new System.Windows.Forms.Button();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Image = global::MicroBit.Properties.Resources.RotLeft1;
            this.button1.Location = new System.Drawing.Point(20, 20);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(64, 64);
            this.button1.TabIndex = 0;
            this.button1.Text = "1";
            this.button1.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button2
            // 
            this.button2.Image = global::MicroBit.Properties.Resources.ArrowUp;
            this.button2.Location = new System.Drawing.Point(90, 20);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(64, 64);
            this.button2.TabIndex = 1;
            this.button2.Text = "2";
            this.button2.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button3
            // 
            this.button3.Image = global::MicroBit.Properties.Resources.RotRight1;
            this.button3.Location = new System.Drawing.Point(160, 20);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(64, 64);
            this.button3.TabIndex = 2;
            this.button3.Text = "3";
            this.button3.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button4
            // 
            this.button4.Image = global::MicroBit.Properties.Resources.ArrowLeft;
            this.button4.Location = new System.Drawing.Point(20, 90);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(64, 64);
            this.button4.TabIndex = 3;
            this.button4.Text = "4";
            this.button4.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button5
            // 
            this.button5.Image = global::MicroBit.Properties.Resources.Stop;
            this.button5.Location = new System.Drawing.Point(90, 90);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(64, 64);
            this.button5.TabIndex = 4;
            this.button5.Text = "5";
            this.button5.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button6
            // 
            this.button6.Image = global::MicroBit.Properties.Resources.ArrowRight;
            this.button6.Location = new System.Drawing.Point(160, 90);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(64, 64);
            this.button6.TabIndex = 5;
            this.button6.Text = "6";
            this.button6.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button7
            // 
            this.button7.Image = global::MicroBit.Properties.Resources.RotRight2;
            this.button7.Location = new System.Drawing.Point(20, 160);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(64, 64);
            this.button7.TabIndex = 6;
            this.button7.Text = "7";
            this.button7.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button8
            // 
            this.button8.Image = global::MicroBit.Properties.Resources.ArrowDown;
            this.button8.Location = new System.Drawing.Point(90, 160);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(64, 64);
            this.button8.TabIndex = 7;
            this.button8.Text = "8";
            this.button8.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // button9
            // 
            this.button9.Image = global::MicroBit.Properties.Resources.RotLeft2;
            this.button9.Location = new System.Drawing.Point(160, 160);
            this.button9.Name = "button9";
            this.button9.Size = new System.Drawing.Size(64, 64);
            this.button9.TabIndex = 8;
            this.button9.Text = "9";
            this.button9.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += new System.EventHandler(this.buttonFn_Click);
            // 
            // imageCombo1
            // 
            this.imageCombo1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.imageCombo1.ItemHeight = 20;
            this.imageCombo1.Items.AddRange(new object[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" });
            this.imageCombo1.Location = new System.Drawing.Point(250, 20);
            this.imageCombo1.Name = "imageCombo1";
            this.imageCombo1.Size = new System.Drawing.Size(220, 26);
            this.imageCombo1.TabIndex = 9;
            this.imageCombo1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.imageCombo1_DrawItem);
            this.imageCombo1.SelectedIndexChanged += new System.EventHandler(this.imageCombo1_SelectedIndexChanged);
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.Location = new System.Drawing.Point(250, 56);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.Size = new System.Drawing.Size(220, 194);
            this.propertyGrid1.TabIndex = 10;
            // 
            // buttonParcours
            // 
            this.buttonParcours.Location = new System.Drawing.Point(20, 230);
            this.buttonParcours.Name = "buttonParcours";
            this.buttonParcours.Size = new System.Drawing.Size(204, 23);
            this.buttonParcours.TabIndex = 11;
            this.buttonParcours.Text = "Parcours";
            this.buttonParcours.UseVisualStyleBackColor = true;
            this.buttonParcours.Click += new System.EventHandler(this.buttonParcours_Click);
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 115200;
            this.serialPort1.PortName = "COM3";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(494, 272);
            this.Controls.Add(this.buttonParcours);
            this.Controls.Add(this.propertyGrid1);
            this.Controls.Add(this.imageCombo1);
            this.Controls.Add(this.button9);
            this.Controls.Add(this.button8);
            this.Controls.Add(this.button7);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Name = "MainForm";
            this.Text = "CuteBot steuern";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
        }

    }
}

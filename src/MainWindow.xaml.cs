/*
 * Flashes firmware in three steps: a display and a controller reached through serial ports chosen
 * in two combo boxes, with files chosen through file dialogs. Steps 1 and 3 run the external
 * tyc.exe to upload hex files to the controller port. Step 2 talks to the display directly: it
 * sends a connect command, then a whmi-wri request, then streams the .tft file in blocks. The
 * serial event handler collects incoming text into serialInData, and the upload loop waits on that
 * string for each acknowledgement.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using Microsoft.Win32;

namespace DataDisplay_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the selected combo box item; its ToString() is used as the port name, and it stays
        /// null until a port is picked.
        /// </summary>
        Object ComPortDisplay;
        Object ComPortController;
        string DisplayFile;
        string ControllerFile;
        /// <summary>
        /// Kept in a field so Stop can close the port that the previous display upload opened.
        /// </summary>
        SerialPort DisplayPort;

        /// <summary>
        /// Shared between DataReceivedHandler, which appends to it on the serial event thread, and
        /// Test_Click, which reads it and clears it.
        /// </summary>
        string serialInData;
        public MainWindow()
        {
            InitializeComponent();

            // Ports are listed once at startup, so a device plugged in later shows up only after a
            // restart.
            string[] ports = SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                ComDisplay.Items.Add(port);
                ComController.Items.Add(port);
            }
        }

        public void comboBox_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            ComPortDisplay = ComDisplay.SelectedItem;
           
        }

        private void comboBox_Copy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComPortController = ComController.SelectedItem;
        }

        private void UpdateController1_Click(object sender, RoutedEventArgs e)
        {
            // Uploads Display-Update.hex from the working directory; WaitForExit blocks the UI
            // thread until tyc.exe finishes, and exit code 0 counts as success.
            Process proc = System.Diagnostics.Process.Start("tyc.exe", "upload --board @" + ComPortController + " Display-Update.hex");
            proc.WaitForExit();
            textBox.Text = proc.ExitCode == 0 ? "Schritt 1 fertig" : "Schritt 1 fehlgeschlagen";
        }

        private void UpdateDisplay_Click(object sender, RoutedEventArgs e)
        {
            Test_Click(sender, e);
        }

        private void UpdateController2_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file path is quoted so paths with spaces reach tyc.exe as a single
            // argument.
            Process proc = System.Diagnostics.Process.Start("tyc.exe", "upload --board @" + ComPortController + " \"" + ControllerFile + "\"");
            proc.WaitForExit();
            textBox.Text = proc.ExitCode == 0 ? "Schritt 3 fertig" : "Schritt 3 fehlgeschlagen";
        }

        

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void SelectDisplayFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open_DisplayFile = new OpenFileDialog();
            open_DisplayFile.Filter = "Display File (*.tft)|*.tft|All files (*.*)|*.*";
            // If the dialog is cancelled, DisplayFile keeps its earlier value, which is shown
            // again.
            if (open_DisplayFile.ShowDialog() == true)
                DisplayFile = (open_DisplayFile.FileName);
            textBoxDisplayFile.Text = DisplayFile;

            if (!string.IsNullOrEmpty(DisplayFile))
            {
                FileInfo fi = new FileInfo(DisplayFile);
                // Shows the file size in bytes, which is the same value later sent in the whmi-wri
                // request.
                MessageBox.Show(fi.Length.ToString());
            
            }
        }

        private void SelectControllerFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog Open_ControllerFile = new OpenFileDialog();
            Open_ControllerFile.Filter = "Controller File (*.hex)|*.hex|All files (*.*)|*.*";
            if (Open_ControllerFile.ShowDialog() == true)
                ControllerFile = (Open_ControllerFile.FileName);
            textBoxControllerFile.Text = ControllerFile;

        }

        private void textBoxDisplayFile_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBoxSerialOut_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBoxControllerFile_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // Both a port and a file are required before anything is opened or written.
            if (string.IsNullOrEmpty(DisplayFile) || ComPortDisplay == null)
            {
                textBox.Text = "Bitte Display-Port und Display-Datei wählen";
                return;
            }
            
            FileInfo TFTFile = new FileInfo(DisplayFile);
            long TFTFileLength = TFTFile.Length;

            
            Stop(sender, e);                //close the port of an earlier upload before opening it again
            SerialPort Port = new SerialPort(ComPortDisplay.ToString());
            DisplayPort = Port;

            // This rate matches the 115200 sent in the whmi-wri request, so the transfer runs at
            // the same rate as the command exchange.
            Port.BaudRate = 115200;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            Port.DataBits = 8;
            Port.Handshake = Handshake.None;
            Port.RtsEnable = false;
            Port.DtrEnable = false; //DTR/RTS lines deactivated to prevent reset of the Nextion Display

            // ReadTimeout is also used below as the limit for waiting on each acknowledgement.
            Port.ReadTimeout = 2000;
            Port.WriteTimeout = 2000;
            // WriteBufferSize also sets the block size of the file transfer.
            Port.WriteBufferSize = 4096;

            Port.Encoding = Encoding.GetEncoding(28591);            //https://docs.microsoft.com/en-us/dotnet/api/system.text.encoding
            Port.DataReceived +=  new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler); //Reading from Serial

            if(!Port.IsOpen)
            {
                Port.Open(); 
            }
            

            Port.Write("ÿÿÿconnectÿÿÿ");      //Write connect command to Controller
            // The 500 ms pause gives DataReceivedHandler time to collect the reply before it is
            // inspected.
            System.Threading.Thread.Sleep(500);
               

            if(string.IsNullOrEmpty(serialInData))            //Read Data and append to TextBox
            {
                textBoxSerialOut.Text = "NOTHING RECEIVED";
            }
            else
            {
                char[] separators = {',',' '};

                // Each token of the reply, split on commas and spaces, is shown on its own line.
                string[] tokens = serialInData.Split(separators);
                foreach (string word in tokens)
                {
                    textBoxSerialOut.AppendText(word+"\r\n");
                }
                // Cleared so that the acknowledgement check below only sees data that arrives
                // after the connect reply.
                serialInData = "";           
            }   

            //---Write whmi - wri {byte code size}, {Baud rate of code transfer}, {CRC}ÿÿÿ
            String RequestMasterCode = "ÿÿÿwhmi-wri "+TFTFileLength.ToString() +",115200,0"+"ÿÿÿ";

            // The first acknowledgement to this request is awaited at the top of the loop, before
            // any file bytes are sent.
            Port.Write(RequestMasterCode);
            System.Threading.Thread.Sleep(500);

            //------Write Byte Code
            using (FileStream rdr = new FileStream(DisplayFile, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(rdr))
            {
                int chunk = Port.WriteBufferSize;
                int size = (int)rdr.Length;
                int sent = 0;
                // Example: a 10000-byte file with 4096-byte blocks is sent as 4096, 4096 and 1808
                // bytes, which needs three acknowledgements, and 4096, 8192 and 10000 are appended
                // without separators.
                while (sent < size)
                {
                    //wait for the display's 0x05 to whmi-wri or to the last block before sending the next
                    if (!System.Threading.SpinWait.SpinUntil(() => serialInData != null && serialInData.Contains("\u0005"), Port.ReadTimeout))
                    {
                        // If no acknowledgement arrives within 2000 ms, the upload ends here and
                        // the port stays open until the next Stop.
                        textBox.Text = "Display antwortet nicht";
                        return;
                    }
                    // Cleared so that the next block waits for a fresh acknowledgement.
                    serialInData = "";
                    int block = Math.Min(chunk, size - sent);
                    Port.Write(br.ReadBytes(block), 0, block);
                    sent += block;
                    
                    textBoxSerialOut.AppendText(sent.ToString());
                }
            }
            textBox.Text = "Schritt 2 fertig";
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)  //https://tutorialspedia.com/wpf-serial-port-communication/
        {
            SerialPort spL = (SerialPort)sender;                            // Create SerialPort object from DataReceivedEventHandler sender     // Read all data from Serial Port input buffer and store to global string
           
            // ReadExisting returns whatever is buffered, so replies can arrive in pieces;
            // appending joins them until the reader clears the string.
            serialInData += spL.ReadExisting();                             //https://tutorialspedia.com/c-programming/c-sharp-serialport-readline-readtimeout-timeout-c-file-reading-read-line-by-line/
            
        }

        private void Stop(object sender, RoutedEventArgs e)
        {
            
            // Does nothing before the first display upload, because DisplayPort is only set in
            // Test_Click.
            if (DisplayPort != null)
                DisplayPort.Close();
        }

    }
}

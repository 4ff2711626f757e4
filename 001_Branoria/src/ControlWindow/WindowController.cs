using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using RaldeNo;
using Aga.Controls;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Branoria.PeripheralsItem;
using static Branoria.PeripheralsItem.XMLLoader;
using static Branoria.PeripheralsItem.ColumnNode;
using Branoria.ConfigFile;
using System.Drawing;

#pragma warning disable IDE1006 // Disable the naming rule warning for Self Assigned Variable.

namespace Branoria.ControlWindow
{
    public class WindowController
    {
        protected DeviceElement dataXML;
        public RWConfigFile rwConfigFile;
        public int width;
        protected Branoria.PeripheralsItem.XMLLoader xmlLoader;

        /// <summary>
        /// Each failure shows a message and ends the process. Application.Exit alone only closes
        /// the windows and lets the constructor continue, so Environment.Exit follows it to stop
        /// work on a missing config or device file.
        /// </summary>
        public WindowController(string filePath)
        {
            //Initialize the Peripheral Window
            try
            {
                this.rwConfigFile = new RWConfigFile(filePath);
            }
            catch (ArgumentException)
            {
                MessageBox.Show(				
                    "The XML file path of the setting file is invalid.\r\n" +
                    "\nFilePath '" + filePath + "'",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
                Environment.Exit(0);
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show(
                    "The file does not exist in the specified location.\r\n" +
                    "\nFilePath '" + filePath + "'",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
                Environment.Exit(0);
            }

            this.xmlLoader = new Branoria.PeripheralsItem.XMLLoader();
            string xmlFilePath = "";
            try
            {
                xmlFilePath = this.rwConfigFile.LoadXMLFilePath();
                // Checked before loading, so a bad path ends here instead of partway through
                // parsing.
                this.rwConfigFile.IsLoadXMLFile(xmlFilePath);
                this.dataXML = this.LoadXML(xmlFilePath);
            }
            catch (FormatException)
            {
                string currentDirectory = Directory.GetCurrentDirectory();
                string cmdPath = Environment.CommandLine;

                MessageBox.Show(
                    "The format of the setting file is incorrect.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                MessageBox.Show(
                    "SettingFilePath: \n" + filePath +
                    "\n\nCurrentDirectory: \n" + currentDirectory +
                    "\n\nCommandLineProperty: \n" + cmdPath,
                    "Peripheral Window Information",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Application.Exit();
                Environment.Exit(0);
            }

            catch (FileNotFoundException)
            {
                MessageBox.Show(
                    "The XML file path is incorrect.\r\n" +
                    "\nFilePath '" + xmlFilePath + "'",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
                Environment.Exit(0);
            }

            // The width from the device file limits which addresses DisplayDescriptionBox prints.
            this.width = this.xmlLoader.StringToInt(this.dataXML.Width);
        }

        /// <summary>
        /// Load exe path of the settings in RWConfigFile
        /// </summary>
        /// <param name="peripheralList"></param>
        /// <returns></returns>
        public int LoadRWConfigFile(List<Branoria.PeripheralsItem.Peripheral> peripheralList)
        {
            /// <summary>
            /// Specifies the index of the 'Windows <peripheral>' to display as the default value.
            /// </summary>
            int selectItem = 0;
            try
            {
                selectItem
                    = this.SearchPeripheralName(this.rwConfigFile.ReadConfigFile(), peripheralList);
            }
            catch (NullReferenceException)
            {
                selectItem = 0;
                MessageBox.Show(
                    "The file path is incorrect. Load the default value.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (FormatException)
            {
                selectItem = 0;
                MessageBox.Show(
                    "The format of the setting file is incorrect. Load the default value.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (DirectoryNotFoundException)
            {
                selectItem = 0;
                MessageBox.Show(
                    "The peripheral described in the setting file does not exist. Shows the default peripherals.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            return selectItem;
        }
        /// <summary>
        /// Write exe path, window size, and position of peripheral to file
        /// </summary>
        /// <param name="name"></param>
        public void WriteConfigFile(string name)
        {
            this.rwConfigFile.WriteConfigFile(name);
        }

        /// <summary>
        /// Load and acquisition of XML data
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public DeviceElement LoadXML(string filePath)
        {
            try
            {
                this.dataXML = new XMLLoader().LoadXML(filePath);
                
                return this.dataXML;
            }
            catch (InvalidOperationException e)
            {
                MessageBox.Show(
                    "The format of the XML file is invalid.\r\n" +
                    "\nFilePath " + filePath +
                    "\r\n\n" + e.Message,
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
                Environment.Exit(0);
                return null;
            }
        }
        /// <summary>
        ///	Create and get a list of peripherals to select from XML data
        /// </summary>
        /// <returns></returns>
        public List<Branoria.PeripheralsItem.Peripheral> GetPeripheralSelectList()
        {

            /// <summary>
            /// A variable that has a list of Peripheral, which is a list of Branoria's unique peripherals.
            /// </summary>
            Branoria.PeripheralsItem.Peripherals	peripherals = null;
            try
            {	// check the CMSIS format
                XMLLoader.CheckCMSISFormat(this.dataXML);

                peripherals = new XMLLoader().PartingDataXML(this.dataXML);
            }
            catch (NullReferenceException)
            {
                MessageBox.Show(
                    "The format of the XML file is invalid.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (IndexOutOfRangeException)
            {
                MessageBox.Show(
                    "The bitRange format of the XML file is invalid.",
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (FormatException e)
            {
                MessageBox.Show(
                    e.Message,
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // exit the program when the variable does not store data
                if (peripherals == null)
                {
                    Application.Exit();
                    Environment.Exit(0);
                }
            }

            List<Branoria.PeripheralsItem.Peripheral>	peripheralList = new List<Branoria.PeripheralsItem.Peripheral>();
            foreach (Branoria.PeripheralsItem.Peripheral peripheral in peripherals.peripherals)
            {
                peripheralList.Add(peripheral);
            }

            return peripheralList;
        }
        /// <summary>
        /// Add the peripherals that acquired the list of peripheral to the select list
        /// </summary>
        /// <param name="periphealList"></param>
        /// <param name="peripheralSelectList"></param>
        public void AddPeripheralSelectList(List<Branoria.PeripheralsItem.Peripheral> periphealList, ComboBox peripheralSelectList)
        {
            foreach (Branoria.PeripheralsItem.Peripheral peripheral in periphealList)
            {
                peripheralSelectList.Items.Add(peripheral.Name);
            }
        }
        /// <summary>
        /// Find out if the settings exist in the list of XML of peripherals, and select the peripherals of the settings.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="peripherals"></param>
        /// <returns></returns>
        public int SearchPeripheralName(string settingName, List<Branoria.PeripheralsItem.Peripheral> peripherals)
        {
            /// <summary>
            /// The index of the peripheral that is described in the setting file.
            /// </summary>
            int index = 0;
            foreach (Branoria.PeripheralsItem.Peripheral peripheral in peripherals)
            {
                if (peripheral.Name.Equals(settingName)) break;
                index++;
            }
            if (index > peripherals.Count() - 1)
            {
                throw new DirectoryNotFoundException();
            }

            return index;
        }
        /// <summary>
        /// Create and read the parent and child nodes, node properties, and data assigned to the TreeView
        /// </summary>
        /// <param name="peripheral"></param>
        /// <param name="model"></param>
        /// <param name="portNum"></param>
        /// <param name="treeViewAdv"></param>
        /// <param name="registerComboBox"></param>
        public void StoringTreeView(
            Peripheral peripheral,
            TreeModel model,
            int portNum,
            TreeViewAdv treeViewAdv,
            NodeComboBox registerComboBox)
        {
            int address;
            /// <summary>
            /// A node that retains node attributes, register names, and data.
            /// </summary>
            Node newRegisterNode;
            /// <summary>
            /// A node that retains the name of the peripheral.
            /// </summary>
            Node peripheralNode
                = new ColumnNode(peripheral.Name, false);
            model.Root.Tag = peripheralNode;
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            foreach (Register register in peripheral.registers)
            {
                address = this.GetAddress(peripheral.BaseAddress, register.AddressOffset);
                /// <summary>
                /// A list(of byte: 8bit), that retains the values read from the register and
                /// the values written to the register.
                /// </summary>
                List<byte> registerValue = new List<byte>();
                // Each register costs size/8 single-byte reads unless it is write-only.
                registerValue = GetRegisterValue(portNum, address, register.Size, register.Access, timeout);
                /// <summary>
                /// The list of byte-type (8 bit) data retained by 
                /// a List converted into readable text.
                /// </summary>
                string registerValueText = ConvertRegisterValue2Text(registerValue);
                /// <summary>
                /// A node that stores the name, size, bit range, register address, description, write order,
                /// access, register value list, and display text of the register.
                /// </summary>
                newRegisterNode
                    = AddRoot(model, register.Name, register.Size, "", address, register.Description, register.WriteOrder,
                        register.Access, registerValue, registerValueText);
                /// <summary>
                /// This variable is the CheckBox index of the Field for CheckBox that has no value in the 
                /// enumerated list.
                /// </summary>
                int checkBoxCount = 0;
                foreach (Field field in register.fields)
                {
                    /// <summary>
                    /// The MSB bit of the field is the maximum value bit of the bit range.
                    /// </summary>
                    int maxBit = this.GetMaxMinBit(field.BitRange, 0);
                    /// <summary>
                    /// The LSB bit of the field is the minimum value bit of the bit range.
                    /// </summary>
                    int minBit = this.GetMaxMinBit(field.BitRange, 1);

                    // The editor is chosen per field. A field with enumerated values gets a combo
                    // box, a multi-bit field gets a hex text box, and a single-bit field gets a
                    // checkbox.
                    if (field.enumeratedValues.Count != 0)
                    {
                        /// <summary>
                        /// Texts of the comboBox items in the enumerated value list.
                        /// </summary>
                        List<string> comboBoxValue = new List<string>();
                        /// <summary>
                        /// Numeric list of comboBox in the enumerated value list written in Uint32.
                        /// </summary>
                        List<uint> popupComboBoxList = new List<uint>();
                        // Registers combo box
                        foreach (EnumeratedValue enumeratedValue in field.enumeratedValues)
                        {
                            // Values are parsed as hex. The display text is
                            // "value:name=description", and it stays at the same index as its
                            // number in popupComboBoxList.
                            if (enumeratedValue.IsDefault == false && enumeratedValue.Value != null)
                            {
                                comboBoxValue.Add(string.Format("{0:X}:{1}={2}", Convert.ToUInt32(enumeratedValue.Value, 16), enumeratedValue.Name, enumeratedValue.Description));
                                popupComboBoxList.Add(Convert.ToUInt32(enumeratedValue.Value, 16));
                            }
                            else if (enumeratedValue.IsDefault == true)
                            {
                                this.AddIsDefaultValueList(comboBoxValue, popupComboBoxList, enumeratedValue.Name, enumeratedValue.Description, field.Size);
                            }
                        }
                        uint fieldValue = GetFieldValue(minBit, maxBit, registerValue, field.Access);
                        int comboBoxNum = GetIndexFromComboBoxValueList(fieldValue, popupComboBoxList);
                        // Must run before the lists are indexed with comboBoxNum, because an
                        // unlisted value is appended here.
                        CheckUndefinedEnumeratedValue(
                            popupComboBoxList, comboBoxValue, comboBoxNum, fieldValue, peripheral, register.Name, field.Name, address);
                        string registerComboBoxValueText = ConvertFieldValue2Text(popupComboBoxList[comboBoxNum], field.Size, field.Access);
                        AddComboBoxValue(model, treeViewAdv, registerComboBox, newRegisterNode, field,
                            address, comboBoxValue, comboBoxNum, popupComboBoxList,
                            popupComboBoxList[comboBoxNum],
                            registerComboBoxValueText
                        );
                    }
                    else if (field.Size != 1)
                    {
                        /// <summary>
                        /// The field value contained in the register value as uint (32 bit range).
                        /// </summary>
                        uint fieldValue = GetFieldValue(minBit, maxBit, registerValue, field.Access);
                        /// <summary>
                        /// Field's data of type uint as human-readable text when it has more than 1 bit.
                        /// </summary>
                        string fieldValueText = ConvertFieldValue2Text(fieldValue, field.Size, field.Access);
                        AddChild(newRegisterNode, address, fieldValue, register, field, fieldValueText);
                    }
                    else
                    {
                        InitializeCheckBoxState(registerValue, minBit, maxBit, newRegisterNode,
                            checkBoxCount, address, register, field
                        );
                    }
                    checkBoxCount++;
                }
            }
        }
        /// <summary>
        /// Check the undefined of the selected value of the ConboBox.
        /// </summary>
        /// <param name="enumeratedValueList"></param>
        /// <param name="comboBoxList"></param>
        /// <param name="comboNum"></param>
        /// <param name="resultCombo"></param>
        /// <param name="peripheral"></param>
        /// <param name="registerName"></param>
        /// <param name="fieldName"></param>
        /// <param name="address"></param>
        protected void CheckUndefinedEnumeratedValue(
            List<uint> enumeratedValueList,
            List<string> comboBoxList,
            int comboNum,
            uint resultCombo,
            Peripheral peripheral,
            string registerName,
            string fieldName,
            int address
        )
        {
            if (enumeratedValueList.Count() == comboNum)
            {
                enumeratedValueList.Add(resultCombo);

                var countUndefinedValues =
                    comboBoxList
                    .Count(n => n == "undefined");
                comboBoxList.Add("undefined");

                string validValues = "";
                string errorMessage;
                // Earlier "undefined" entries were appended at the end, so leaving out that many
                // trailing entries lists only values that came from the enumeration.
                for (int index = 0; index < comboNum - countUndefinedValues; index++)
                {
                    validValues += "0x" + enumeratedValueList[index].ToString("X") + ", ";
                }

                errorMessage =
                      string.Format(
                            string.Format("[Error Register]: {0}->{1}. {2}(0x{3:X4})\r\n",
                                                  peripheral.Name, registerName, fieldName, address) +
                            "[Valid Values]: " + validValues + "\r\n" +
                            string.Format("[Error Value]: 0x{0:X}", resultCombo));

                MessageBox.Show(
                    "The read value is not present in the field enumeration list."
                    + "The XML file and the board's peripherals may not match."
                    + "\r\n\n"
                    + errorMessage,
                    "Peripheral Window Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Determines field access and takes register access if empty
        /// </summary>
        /// <param name="register"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected string CheckFieldAccess(Register register, Field field)
        {
            if (field.Access == null)
            {
                field.Access = register.Access;
            }
            return field.Access;
        }
        /// <summary>
        /// The method receives the settings of baseAddress and addressOffset in XML and 
        /// returns numeric values in the Int32 range.
        /// </summary>
        /// <param name="baseAddress"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        protected int GetAddress(int baseAddress, int offset)
        {
            return (baseAddress + offset);
        }
        /// <summary>
        /// Adds the value defined in isDefault to the combo box so that undefined bits can also be set.
        /// </summary>
        /// <param name="comboBoxList"></param>
        /// <param name="enumeratedValueList"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="size"></param>
        public void AddIsDefaultValueList(List<string> comboBoxList, List<uint> enumeratedValueList,
            string name, string description, int size
        )
        {
            /// <summary>
            /// Bit range maximum value: 2^n-1 (n: field size) ex: n = 4bit → 15(2^4-1)
            /// </summary>
            uint bitRangeMax = GetBitRangeMaxValue(size);
            if (enumeratedValueList.DefaultIfEmpty().Max() < bitRangeMax)
            {
                enumeratedValueList.Add(bitRangeMax);
                comboBoxList.Add(string.Format("{0:X}:{1}={2}", bitRangeMax, name, description));
            }
            else
            {
                for (int index = 0; index < enumeratedValueList.Count() - 1; index++)
                {
                    if (System.Math.Abs(enumeratedValueList[index + 1] - enumeratedValueList[index]) > 1)
                    {
                        enumeratedValueList.Insert(index + 1, enumeratedValueList[index] + 1);
                        comboBoxList.Insert(index + 1, string.Format("{0:X}:{1}={2}", enumeratedValueList[index] + 1, name, description));
                        // Only one gap is filled per isDefault entry.
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Gets the maximum value of the bit field. ex: 2^n-1 (n: field size: 4bit → 15(2^4-1))
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        protected uint GetBitRangeMaxValue(int size)
        {
            double bitRangeMax = 0;
            for (int num = 0; num < size; num++)
            {
                bitRangeMax = bitRangeMax + System.Math.Pow(2, num);
            }
            return System.Convert.ToUInt32(bitRangeMax);
        }

        /// <summary>
        /// Create all the register values in the register to <c>List</c> variables
        /// from SYLATIA and peripheral specification XML file by register size.
        /// </summary>
        /// <param name="portNum"></param>
        /// <param name="address"></param>
        /// <param name="size"></param>
        /// <param name="access"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        protected List<byte> GetRegisterValue(int portNum, int address, int size, string access, int timeout)
        {
            /// <summary>
            /// This variable is the register size count of the register size of type <c>uint</c> converted to 8 bits.
            /// </summary>
            int registerNum = size / 8;
            /// <summary>
            /// A list of <c>byte</c> type in 8-bit units that contains the values read from the register.
            /// </summary>
            List<byte> registerValueList = new List<byte>();
            if (access != "write-only")
            {
                for (int startNum = 0; startNum < registerNum; startNum++)
                {
                    /// <summary>
                    /// This variable is a value list item obtained in 8bit range.
                    /// </summary>
                    ushort registerValue
                        = CommandTransceiver.GetMemory(portNum, (ushort)address, 1, timeout)[0];

                    registerValueList.Add(Convert.ToByte(registerValue));
                    address++;
                }
            }
            else 
            {
                for (int n = 0; n < registerNum; n++)
                {
                    // Registers
                    registerValueList.Add((byte)(0));
                }
            }
            return registerValueList;
        }
        /// <summary>
        /// Convert the value list passed from <c>GetRegisterValue</c> into a string format for display.
        /// </summary>
        /// <param name="registerValueList"></param>
        /// <returns></returns>
        protected string ConvertRegisterValue2Text(List<byte> registerValueList)
        {
            string registerValueText = "";
            for (int byteSizeNum = 0; byteSizeNum < registerValueList.Count(); byteSizeNum++)
            {
                if (byteSizeNum > 3)
                {
                    registerValueText = "..." + registerValueText;
                    break;
                }
                registerValueText = registerValueList[byteSizeNum].ToString("X2") + registerValueText;
            }
            return ("0x" + registerValueText);
        }
        /// <summary>
        /// Gets the maximum and minimum values from the bit range settings in the XML file.
        /// </summary>
        /// <param name="bitRange"></param>
        /// <param name="arrayNum"></param>
        /// <returns></returns>
        protected int GetMaxMinBit(string bitRange, int arrayNum)
        {
            /// <summary>
            /// An array that stores the numbers in the bit range.
            /// 'array[0]' is the maximum value of the bit range, 'array[1]' is the minimum value.
            /// </summary>
            int[] bitRangeArray = Regex.Matches(bitRange, "[0-9]+")
                .Cast<Match>()
                .Select(m => int.Parse(m.Value))
                .ToArray();

            return bitRangeArray[arrayNum];
        }
        /// <summary>
        /// Gets the index position of the value defined in the enumlated value in the XML file in the ComboBox list.
        /// </summary>
        /// <param name="resultCombo"></param>
        /// <param name="enumeratedValueList"></param>
        /// <returns></returns>
        protected int GetIndexFromComboBoxValueList(uint resultCombo, List<uint> enumeratedValueList)
        {
            int comboNum;
            for (comboNum = 0; comboNum < enumeratedValueList.Count; comboNum++)
            {
                if (enumeratedValueList[comboNum] == resultCombo) break;
            }
            return comboNum;
        }
        /// <summary>
        /// Adds a parent node with peripherals.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="bitRange"></param>
        /// <param name="address"></param>
        /// <param name="description"></param>
        /// <param name="writeOrder"></param>
        /// <param name="access"></param>
        /// <param name="value"></param>
        /// <param name="registerValueText"></param>
        /// <returns></returns>
        public Node AddRoot(
            TreeModel model,
            string name,
            int size,
            string bitRange,
            int address,
            string description,
            Branoria.PeripheralsItem.WriteOrder writeOrder,
            string access,
            List<byte> value,
            string registerValueText
        )
        {
            /// <summary>
            /// A node that retains node properties (name, size, bit range, address, description, write order,
            /// access, field value, and display text).
            /// </summary>
            Node nameNode = new ColumnNode(name, size, bitRange, address, description, writeOrder, access, value, registerValueText);
            model.Nodes.Add(nameNode);
            return nameNode;
        }
        /// <summary>
        /// Add child node using peripheral register and its field attributes.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="address"></param>
        /// <param name="fieldValue"></param>
        /// <param name="register"></param>
        /// <param name="field"></param>
        /// <param name="fieldValueText"></param>
        protected void AddChild(Node parent, int address, uint fieldValue, Register register, Field field, string fieldValueText)
        {
            /// <summary>
            /// A variable that stores the last access set.
            /// </summary>
            string actuallyAccess = this.CheckFieldAccess(register, field);
            Node child = new ColumnNode(field.Name, field.Size,
                field.BitRange, address, field.Description, actuallyAccess, fieldValue, fieldValueText);
            parent.Nodes.Add(child);
        }
        /// <summary>
        /// Add child node using peripheral register and its comboBox parameter.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="treeViewAdv1"></param>
        /// <param name="registerComboBox"></param>
        /// <param name="parent"></param>
        /// <param name="field"></param>
        /// <param name="address"></param>
        /// <param name="comboBoxList"></param>
        /// <param name="comboBoxNum"></param>
        /// <param name="comboBoxValue"></param>
        /// <param name="fieldValue"></param>
        /// <param name="fieldValueText"></param>
        protected void AddComboBoxValue(
            TreeModel model,
            TreeViewAdv treeViewAdv1,
            NodeComboBox registerComboBox,
            Node parent,
            Field field,
            int address,
            List<string> comboBoxList,
            int comboBoxNum,
            List<uint> comboBoxValue,
            uint fieldValue,
            string fieldValueText)
        {
            /// <summary>
            /// A variable that stores the nodes of the added node child.
            /// </summary>
            Node child = new ColumnNode(
                field.Name, field.Size, field.BitRange, address, field.Description,
                field.Access, comboBoxList, comboBoxNum, comboBoxValue, fieldValue, fieldValueText);
            parent.Nodes.Add(child);

            SetComboBoxValue(model, treeViewAdv1, registerComboBox, child, comboBoxList[comboBoxNum]);
        }
        /// <summary>
        /// The methed is to check the path of the node and set the comboBox for the node.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="treeViewAdv1"></param>
        /// <param name="registerComboBox"></param>
        /// <param name="node"></param>
        /// <param name="value"></param>
        protected void SetComboBoxValue(
            TreeModel model,
            TreeViewAdv treeViewAdv1,
            NodeComboBox registerComboBox,
            Node node,
            string value
        )
        {
            /// <summary>
            /// A path containing the value in the node variable passed in the parameter.
            /// </summary>
            TreePath path = model.GetPath(node);
            /// <summary>
            /// If there is a node at the path, return that node.
            /// If not, return <c>null</c>.
            /// </summary>
            TreeNodeAdv tnode = treeViewAdv1.FindNode(path);

            registerComboBox.SetValue(tnode, value);
        }
        /// <summary>
        /// Initializes the check status of the check box by getting the field value of type uint from
        /// the <c>minBit</c> and <c>maxBit</c> of the register.
        /// </summary>
        /// <param name="registerValueList"></param>
        /// <param name="minBit"></param>
        /// <param name="maxBit"></param>
        /// <param name="registerNode"></param>
        /// <param name="fieldNum"></param>
        /// <param name="address"></param>
        /// <param name="register"></param>
        /// <param name="field"></param>
        protected void InitializeCheckBoxState(
            List<byte> registerValueList,
            int minBit,
            int maxBit,
            Node registerNode,
            int fieldNum,
            int address,
            Register register,
            Field field
        )
        {
            // Reads the bit and adds the checkbox child. The child's check state is then set
            // through fieldNum, which must be the index of the child just added.
            uint fieldValue = GetFieldValue(minBit, maxBit, registerValueList, field.Access);
            string fieldValueText = ConvertFieldValue2Text(fieldValue, field.Size, field.Access);
            AddChild(registerNode, address, fieldValue, register, field, fieldValueText);     //if field.size = 1
            // Write-only bits always start unchecked, because no value was read for them.
            if (fieldValue == 1 && field.Access != "write-only")
            {
                registerNode.Nodes[fieldNum].CheckState = CheckState.Checked;
            }
            else
            {
                registerNode.Nodes[fieldNum].CheckState = CheckState.Unchecked;
            }
        }
        public void RestrictAccess(object obj, DrawEventArgs e)
        {
            // Registers, which have children, get a grey background; read-only nodes get grey
            // text.
            if (!(obj is TreeViewAdv)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Nodes.Count() != 0)
            {
                e.BackgroundBrush = Brushes.LightGray;
            }
            if (nodeTag.Access == "read-only")
            {
                e.TextColor = Color.Gray;
            }
        }
        /// <summary>
        /// These handlers decide per node which editor column is shown and whether it can be
        /// edited. A checkbox is shown only for 1-bit fields without an enumeration list. A text
        /// box is shown for wider fields without one, and a combo box only when a list exists.
        /// Read-only nodes disable whichever editor they have.
        /// </summary>
        public void DecideDisplayCheckBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is Aga.Controls.Tree.NodeControls.NodeCheckBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Size != 1 || nodeTag.RegisterComboBox != null)
            {
                e.Value = false;
            }
        }
        public void DecideEnableCheckBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is Aga.Controls.Tree.NodeControls.NodeCheckBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Access == "read-only")
            {
                e.Value = false;
            }
        }
        public void DecideDisplayTextBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is NodeTextBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Size == 1 || nodeTag.RegisterComboBox != null)
            {
                e.Value = false;
            }
        }
        public void DecideEnableTextBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is NodeTextBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Access == "read-only")
            {
                e.Value = false;
            }
        }
        public void DecideDisplayComboBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is NodeComboBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.RegisterComboBox == null)
            {
                e.Value = false;
            }
        }
        public void DecideEnableComboBox(object obj, NodeControlValueEventArgs e)
        {
            if (!(obj is NodeComboBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.Access == "read-only")
            {
                e.Value = false;
            }

        }
        /// <summary>
        /// Fills the editor each time it opens, with the texts in the same order as ComboBoxValue.
        /// Index 0 is selected first, before the edit commits its value.
        /// </summary>
        public void CreateComboBoxList(object obj, EditEventArgs e)
        {
            if (!(obj is NodeComboBox)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            /// <summary>
            /// This variable adds a list of ComboBoxes to the Env from the list of ComboBoxes described in the XML file.
            /// </summary>
            ComboBox combo = e.Control as ComboBox;
            combo.Items.AddRange(nodeTag.RegisterComboBox.ToArray());
            combo.SelectedIndex = 0;
            combo.Update();
        }
        /// <summary>
        /// Builds the description line: name, bit span, access code, address when short enough,
        /// then description text. Example: BitRange "[7:4]" with size 4 gives "Bits[7..4] ".
        /// Registers have an empty BitRange, so size 32 gives "Bits[31..0] ".
        /// </summary>
        public void DisplayDescriptionBox(object obj, System.EventArgs e, TreeViewAdv treeViewAdv, TextBox descriptionBox)
        {
            if (!(obj is TreeViewAdv)) return;
            if (treeViewAdv.SelectedNode == null) return;
            ColumnNode nodeTag = treeViewAdv.SelectedNode.Tag as ColumnNode;
            StringBuilder description = new StringBuilder();
            description.AppendLine(nodeTag.PropertyName);
            int size = nodeTag.Size;
            if (size != 0 && nodeTag.BitRange.Length < 1)
            {
                description.AppendFormat("Bits[{0}..0] ", size - 1);
            }
            else if (size != 0 && nodeTag.BitRange.Length > 1)
            {
                string partBitRange = nodeTag.BitRange.Substring(1);
                string bitRange = partBitRange.Substring(0, partBitRange.IndexOf("]"));
                string bitRangeMax = bitRange.Substring(0, bitRange.IndexOf(":"));
                string bitRangeMin = bitRange.Substring(bitRange.IndexOf(":")).Replace(":", "");
                description.AppendFormat("Bits[{0}..{1}] ", bitRangeMax, bitRangeMin);
            }
            else if (size == 0 && nodeTag.BitRange != null)
            {
                string partBitRange = nodeTag.BitRange.Substring(1);
                string bitRange = partBitRange.Substring(0, partBitRange.IndexOf("]"));
                string bitRangeMax = bitRange.Substring(0, bitRange.IndexOf(":"));
                description.AppendFormat("Bit[{0}] ", bitRangeMax);
            }

            if (nodeTag.Access == "write-only")
            {
                description.Append("WO ");
            }
            else if (nodeTag.Access == "read-only")
            {
                description.Append("RO ");
            }
            else if (nodeTag.Access == "read-write")
            {
                description.Append("RW ");
            }

            // The address is shown only when its decimal digit count is below the width read from
            // the device file.
            if (nodeTag.Address.ToString().Length < this.width)
            {
                string address = string.Format("0x{0:X4}", nodeTag.Address);
                description.AppendFormat("(@ {0}) ", address);
            }

            description.Append(nodeTag.Description);
            descriptionBox.Text = description.ToString();
        }

        /// <summary>
        /// Write the editable TextBox value to the peripheral in hexadecimal.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public void WriteRegisterTextBox(object obj, LabelEventArgs e, int portNum, Peripheral peripheral, TreeModel model)
        {
            const int HEXADECIMAL = 16;
            if (!(obj is NodeTextBox)) return;
            ColumnNode subject = e.Subject as ColumnNode;
            if (subject == null) return;
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            this.ResetOldText(model);
            // Field edits need the parent register's last read bytes for the masked merge.
            if (subject.Nodes.Count == 0 && subject.Parent.Parent != null)
            {
                /// <summary>
                /// A ColumnNode that stores a TextBox displayed in an editable format.
                /// </summary>
                ColumnNode editableControl = e.Subject as ColumnNode;
                /// <summary>
                /// A parent node of <c> editableControl </c> that is a ColumnNode type
                /// that contains the maximum and minimum values of the entire register size in the range.
                /// </summary>
                ColumnNode parent = editableControl.Parent as ColumnNode;
                int registerMaxBit = GetMaxMinBit(editableControl.BitRange, 0);
                int registerMinBit = GetMaxMinBit(editableControl.BitRange, 1);
                uint fieldValue;
                try
                {
                    string stringFieldValue = this.CheckWritedTextBoxValue(e.NewLabel, editableControl);
                    fieldValue = Convert.ToUInt32(stringFieldValue, HEXADECIMAL);
                    editableControl.Text = stringFieldValue;
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    // On bad input the old label is restored and nothing is written.
                    fieldValue = Convert.ToUInt32(e.OldLabel, HEXADECIMAL);
                    MessageBox.Show(
                        "Input value is incorrect. " +
                        "Please enter in hexadecimal.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    editableControl.Text = e.OldLabel;
                    return;
                }
                catch (OverflowException)
                {
                    fieldValue = Convert.ToUInt32(e.OldLabel, HEXADECIMAL);
                    MessageBox.Show(
                        "Input value is too large. " +
                        "Please check the bit size.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    editableControl.Text = e.OldLabel;
                    return;
                }

                try
                {
                    /// <summary>
                    /// Set the register value of the parent node using the Field value of the child node.
                    /// </summary>
                    this.SetFieldValue(portNum, parent.Value, parent.Address, registerMinBit, registerMaxBit,
                        fieldValue, parent, timeout);
                    // Read back after the write, so the displays follow the device, which may
                    // ignore or alter written bits.
                    parent.Value = this.GetRegisterValue(portNum, parent.Address, parent.Size, parent.Access, timeout);
                    parent.Text = ConvertRegisterValue2Text(parent.Value);
                }
                catch (SocketException)
                {
                    // The message runs inside a temporary OpenForm with TopMost set to false;
                    // Application.Exit then closes the application.
                    using (OpenForm openDeviceForm = new OpenForm())
                    {
                        openDeviceForm.TopMost = false;
                        MessageBox.Show(
                            "Unable to communicate with Sylatia. "
                            + "PeripheralWindow was closed.",
                            "Peripheral Window Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }

                    Application.Exit();
                    return;
                }
                editableControl.FieldValue = GetFieldValue(registerMinBit, registerMaxBit, parent.Value, editableControl.Access);
                editableControl.Text = ConvertFieldValue2Text(editableControl.FieldValue, editableControl.Size, editableControl.Access);
            }
            else  // when parent node
            {
                try
                {
                    /// <summary>
                    /// Checks the register value entered as a string and stores it in the node text.
                    /// </summary>
                    subject.Text = this.CheckWritedTextBoxValue(e.NewLabel, subject);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    MessageBox.Show(
                        "Input value is incorrect. " +
                        "Please enter in hexadecimal.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    subject.Text = e.OldLabel;
                    return;
                }
                catch (OverflowException)
                {
                    MessageBox.Show(
                        "Input value is too large. " +
                        "Please check the bit size.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    subject.Text = e.OldLabel;
                    return;
                }
                try
                {
                    this.SetRegisterValue(portNum, subject.Address, subject.Text, subject.Size, subject.WriteOrder, timeout);
                    subject.Value = this.GetRegisterValue(portNum, subject.Address, subject.Size, subject.Access, timeout);
                    subject.Text = ConvertRegisterValue2Text(subject.Value);
                }
                catch (SocketException)
                {
                    using (OpenForm openDeviceForm = new OpenForm())
                    {
                        openDeviceForm.TopMost = false;
                        MessageBox.Show(
                            "Unable to communicate with Sylatia. "
                            + "PeripheralWindow was closed.",
                            "Peripheral Window Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }

                    Application.Exit();
                    return;
                }

                // After a whole-register write, every child is refreshed from the read-back bytes,
                // using the same three editor kinds as StoringTreeView.
                foreach (ColumnNode node in subject.Nodes)
                {
                    /// <summary>
                    /// Maximum value of bit range.
                    /// </summary>
                    int maxBit = this.GetMaxMinBit(node.BitRange, 0);
                    /// <summary>
                    /// Minimum value of bit range.
                    /// </summary>
                    int minBit = this.GetMaxMinBit(node.BitRange, 1);

                    //child nodes' type is checkBox
                    if (node.Size == 1 && node.RegisterComboBox == null)
                    {
                        node.FieldValue = GetFieldValue(minBit, maxBit, subject.Value, node.Access);
                        if (node.FieldValue == 1 && node.Access != "write-only")
                        {
                            // A read-only bit reading 1 keeps its current state and text.
                            if (node.Access != "read-only")
                            {
                                node.CheckState = CheckState.Checked;
                                node.Text = "0x1";
                            }
                            else if (node.Access == "read-only")
                            {
                                // nothing to do
                            }
                        }
                        else
                        {
                            node.CheckState = CheckState.Unchecked;
                            node.Text = "0x0";
                        }
                    }

                    //child nodes' type is textBox
                    else if (node.RegisterComboBox == null)
                    {
                        node.FieldValue = GetFieldValue(minBit, maxBit, subject.Value, node.Access);
                        node.Text = ConvertFieldValue2Text(node.FieldValue, node.Size, node.Access);
                    }

                    //child nodes' type is comboBox
                    else  // registerComboBox != null
                    {
                        // Write-only combo fields are not refreshed, since no value was read for
                        // them.
                        if (node.Access != "write-only")
                        {
                            uint comboResult = GetFieldValue(minBit, maxBit, subject.Value, node.Access);
                            int comboNum = this.GetIndexFromComboBoxValueList(comboResult, node.ComboBoxValue);
                            CheckUndefinedEnumeratedValue(
                                node.ComboBoxValue, node.RegisterComboBox,
                                comboNum, comboResult,
                                peripheral, subject.PropertyName, node.PropertyName, node.Address
                            );
                            node.EnumeratedValue = comboResult;
                            node.EnumeratedValueText = comboResult.ToString();
                            node.Text = node.RegisterComboBox[comboNum];
                        }
                    }
                }
            }
            this.UpdateLatestText(model);
        }
        /// <summary>
        /// Check the correctness of the values entered in the TextBox.
        /// </summary>
        /// <param name="registerValueText"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        protected string CheckWritedTextBoxValue(string registerValueText, ColumnNode node)
        {
            /// <summary>
            /// Stores non-hexadecimal items used for hex labels in hex areas in the peripheral window.
            /// </summary>
            const string HEX_LABEL_0x = "0x";
            /// <summary>
            /// Stores non-hexadecimal items used for hex labels in hex areas in the peripheral window.
            /// </summary>
            const string HEX_LABEL_0X = "0X";

            /// <summary>
            /// if registerValueText Contains "0x" or "0X"  
            /// </summary>
            if (registerValueText.Contains(HEX_LABEL_0x) || registerValueText.Contains(HEX_LABEL_0X))
            {
                registerValueText = registerValueText.Replace(HEX_LABEL_0x, "");
                registerValueText = registerValueText.Replace(HEX_LABEL_0X, "");
            }
            // Leading zero digits need no bits, so the count starts at the first significant digit.
            string significantText = Regex.Replace(registerValueText, "^0+(?=.)", "");

            /// <summary>
            /// The number of bits needed for the entered value. Empty text fails to convert.
            /// </summary>
            int values = (significantText.Length - 1) * 4 + this.CntBitSize(Convert.ToByte(
                significantText.Substring(0, Math.Min(1, significantText.Length)), 16)
            );
            int threshold = node.Size;
            //decide range with value comparison;
            if (values > threshold)
            {
                throw new OverflowException();
            }
            // Pads until the digit count reaches Size/4 rounded up. A 1-bit field needs one digit,
            // so "1" is left as is.
            do
            {
                if (node.Size / 4.0 > registerValueText.Length)
                {
                    registerValueText = "0" + registerValueText;
                }
            } while (node.Size / 4.0 > registerValueText.Length);

            return registerValueText;
        }
        /// <summary>
        /// Returns the position of the highest set bit plus one. Examples: 0x05 gives 3, 0x80 gives
        /// 8, and 0 gives 0.
        /// </summary>
        private byte CntBitSize(byte value)
        {
            byte size = 0;

            while (value > 0)
            {
                /// <summary>
                /// TextBox value right shift
                /// </summary>  
                value >>= 1;
                size++;
            }

            return size;
        }
        /// <summary>
        /// Set the register value.
        /// </summary>
        /// <param name="registerValue"></param>
        /// <param name="size"></param>
        /// <param name="writeOrder"></param>
        protected void SetRegisterValue(int portNum, int address, string registerValue, int size, Branoria.PeripheralsItem.WriteOrder writeOrder, int timeout)
        {
            /// <summary>
            /// A list containing the register value of TextBox represented in hexadecimal.
            /// </summary>
            string[] splitValue = MySplit(registerValue, 2);
            /// <summary>
            /// Register write count (32-bit register: DWORD unit Register number of times).
            /// </summary>
            int registerCount = size / 8;
            /// <summary>
            /// Writes starting from the address of the last byte.
            /// </summary>
            if (writeOrder == Branoria.PeripheralsItem.WriteOrder.HigherByte)
            {
                // HigherByte starts at the last byte address and counts down.
                address = address + registerCount - 1;
                for (int num = 0; num < registerCount; num++)
                {
                    // A null piece is written as "00".
                    if (splitValue[num] == null)
                        splitValue[num] = "00";

                    CommandTransceiver.SetMemory(portNum, (ushort)address, Convert.ToByte(splitValue[num], 16), timeout);
                    address--;
                }
            }
            /// <summary>
            /// Writes starting from the first address.
            /// </summary>
            else
            {
                // The pieces are walked from the end so the least significant pair is written at
                // the starting address.
                for (int num = registerCount - 1; num >= 0; num--)
                {
                    if (splitValue[num] == null)
                        splitValue[num] = "00";

                    CommandTransceiver.SetMemory(portNum, (ushort)address, Convert.ToByte(splitValue[num], 16), timeout);
                    address++;
                }
            }
        }
        /// <summary>
        /// str=string.str length 2.(ex.) str="0011223344556677,count=2→X[]={"00","11",...,"66","77"}
        /// str=string.str length 2.(ex.) str="0011223344556677,count=3→X[]={"001","122","333","445","566","77"}
        /// str=string, count=3→X[]={"001","122","333","445","566","77"}
        /// </summary>
        /// <param name="str"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private static string[] MySplit(string str, int count)
        {
            /// <summary>
            /// list for adding one by one while taking the number of characters <c> count </c> from <c> str </c>
            /// </summary>
            List<string> list = new List<string>();

            /// <summary>
            /// Total number of pieces.
            /// </summary>
            int totalCount = (int)Math.Ceiling(str.Length / (double)count);

            for (int index = 0; index < totalCount; index++)
            {
                /// <summary>
                /// starting position , start index next checker.
                /// </summary>
                int start = count * index;

                /// <summary>
                /// End loop when start index next checker exceeds <c> str </c>
                /// </summary>
                if (str.Length <= start)
                {
                    break;
                }

                /// <summary>
                /// If the starting position and character <c> count </c> fall short, then the maximum range value of the digit.
                /// Calculation method: start idx ~ str.len
                /// </summary>
                if (str.Length < start + count)
                {
                    list.Add(str.Substring(start));
                }

                /// <summary>
                /// start index check by str ~ count .
                /// index 0 ~ count 
                /// </summary>
                else
                {
                    list.Add(str.Substring(start, count));
                }
            }

            return list.ToArray();
        }
        /// <summary>
        /// Convert bitArray type to byte type
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public byte GetByteFromBitArray(BitArray bitArray)
        {
            /// <summary>
            /// The method provides the answer by creating a result variable initialized to 0.
            /// </summary>
            byte result = 0;
            for (int byteNum = 0; byteNum < 8; byteNum++)
            {
                if (bitArray[byteNum])
                {
                    result += Convert.ToByte(Math.Pow(2, byteNum));
                }
            }
            return result;
        }
        /// <summary>
        /// Turn on the desired bit and create a register mask.
        /// </summary>
        /// <param name="startBit"></param>
        /// <param name="endBit"></param>
        /// <returns></returns>
        public BitArray MakeMask(int startBit, int endBit)
        {
            BitArray bitArray = new BitArray(8);
            for (int bitNum = 0; bitNum < 8; bitNum++)
            {
                if (bitNum >= startBit && bitNum <= endBit)
                {
                    bitArray.Set(bitNum, true);
                }
                else
                {
                    bitArray.Set(bitNum, false);
                }
            }
            return bitArray;
        }

        /// <summary>
        /// Get field value from register value.
        /// </summary>
        /// <param name="minBit"></param>
        /// <param name="maxBit"></param>
        /// <param name="registerValueList"></param>
        /// <returns></returns>
        protected uint GetFieldValue(int minBit, int maxBit, List<byte> registerValueList, string access)
        {
            /// <summary>
            /// A variable that stores the field value.
            /// </summary>
            uint fieldValue = 0;
            // Write-only fields return 0 without looking at the bytes. Checkbox and text displays
            // rely on this to show an unchecked box or "0x0..." for them.
            if (access != "write-only")
            {
                int start = GetStartBit(minBit);
                int end = GetEndBit(maxBit);
                // Represents the index of the bit at which the readFieldValue is written.
                int bitCount = 0;
                // Indicates the lowest bit of the value of the register field (group).
                int registerMin = minBit % 8;
                // Indicates the highest bit of the value of the register field (group).
                int registerMax = maxBit % 8;
                for (int regNum = 0; regNum < registerValueList.Count(); regNum++)
                {
                    // Bytes before the final byte of the field are copied up to bit 7, the first
                    // one from the field's lowest bit. The final byte is handled by the next branch.
                    if (regNum >= start / 8 && regNum < end / 8 - 1)
                    {
                        for (int bitNum = (regNum == start / 8) ? registerMin : 0; bitNum < 8; bitNum++)
                        {
                            if ((registerValueList[regNum] & (1 << bitNum)) != 0)
                            {
                                fieldValue = fieldValue | ((uint)1 << bitCount);
                            }
                            bitCount++;
                        }
                    }
                    else if (regNum == (end / 8) - 1)
                    {
                        for (int bitNum = (regNum == start / 8) ? registerMin : 0; bitNum <= registerMax; bitNum++)
                        {
                            if ((registerValueList[regNum] & (1 << bitNum)) != 0)
                            {
                                fieldValue = fieldValue | ((uint)1 << bitCount);
                            }
                            bitCount++;
                        }
                        break;
                    }
                }
            }
            return fieldValue;
        }
        /// <summary>
        /// Convert the field value into a string format for display.
        /// </summary>
        /// <param name="fieldValue"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        protected string ConvertFieldValue2Text(uint fieldValue, int size, string access)
        {
            if (access == "write-only") fieldValue = 0;
            string fieldValueText = fieldValue.ToString("X");
            while (size / 4.0 > (fieldValueText.Length))
            {
                fieldValueText = "0" + fieldValueText;
            }
            return "0x" + fieldValueText;
        }
        /// <summary>
        /// The method finds the selected node from the node of the device, retrieves the register value from SYLATIA
        /// and reflects the register value in the peripheral window.
        /// Determines CheckBox, TextBox, and comboBox values.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="portNum"></param>
        /// <param name="treeViewAdv"></param>
        public void ReloadPeripheralWindow(TreeModel model, int portNum, TreeViewAdv treeViewAdv, Peripheral peripheral, System.Windows.Forms.Timer timer)
        {
            if (model == null) return;
            /// <summary>
            /// The variable that contains the root node of the node.
            /// </summary>
            ColumnNode deviceNode = (ColumnNode)model.Root.Tag;
            deviceNode.IsTextColorUpdate = false;
            this.ResetOldText(model);
            /// <summary>
            /// Timeout value(unit: ms).
            /// </summary>
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            foreach (ColumnNode registerNode in model.Nodes)
            {
                // Write-only registers are skipped and keep their last texts.
                if (registerNode.Access != "write-only")
                {
                    /// <summary>
                    /// A list of bytes that contains the register value
                    /// retrieved from the SYLATIA.
                    /// </summary>
                    List<byte> registerValueList
                        = GetRegisterValue(portNum, registerNode.Address, registerNode.Size, registerNode.Access, timeout);
                    registerNode.Value = registerValueList;
                    registerNode.Text = ConvertRegisterValue2Text(registerValueList);

                    foreach (ColumnNode fieldNode in registerNode.Nodes)
                    {
                        /// <summary>
                        /// A variable that represents the minimum bit of field data.
                        /// </summary>
                        int minBit = this.GetMaxMinBit(fieldNode.BitRange, 1);
                        /// <summary>
                        /// A variable that represents the maximum bit for field data.
                        /// </summary>
                        int maxBit = this.GetMaxMinBit(fieldNode.BitRange, 0);
                        fieldNode.FieldValue = GetFieldValue(minBit, maxBit, registerValueList, fieldNode.Access);

                        if (fieldNode.Size == 1 && fieldNode.RegisterComboBox == null) //child nodes' type is checkBox
                        {
                            if (fieldNode.FieldValue == 1 && fieldNode.Access != "write-only")
                            {
                                fieldNode.CheckState = CheckState.Checked;
                                fieldNode.Text = "0x1";
                            }
                            else
                            {
                                fieldNode.CheckState = CheckState.Unchecked;
                                fieldNode.Text = "0x0";
                            }
                        }
                        else if (fieldNode.RegisterComboBox == null) //child nodes' type is textBox
                        {
                            fieldNode.Text = ConvertFieldValue2Text(fieldNode.FieldValue, fieldNode.Size, fieldNode.Access);
                        }
                        else //child nodes' type is comboBox
                        {
                            int comboBoxNum = this.GetIndexFromComboBoxValueList((uint)fieldNode.FieldValue, fieldNode.ComboBoxValue);
                            CheckUndefinedEnumeratedValue(
                                fieldNode.ComboBoxValue, fieldNode.RegisterComboBox,
                                comboBoxNum, fieldNode.FieldValue,
                                peripheral, registerNode.PropertyName, fieldNode.PropertyName, registerNode.Address
                            );
                            fieldNode.Text = fieldNode.RegisterComboBox[comboBoxNum];
                            fieldNode.EnumeratedValueText = fieldNode.FieldValue.ToString();
                        }
                        // Combo fields are compared by their numeric text, and the other fields by
                        // their display text.
                        if ((fieldNode.OldText != fieldNode.Text && fieldNode.RegisterComboBox == null) ||
                                (fieldNode.OldEnumeratedValueText != fieldNode.EnumeratedValueText && fieldNode.RegisterComboBox != null)
                        )
                        {
                            // Exchange font color of register whose value has changed
                            deviceNode.IsTextColorUpdate = true;
                        }
                    }
                }
            }
            if (deviceNode.IsTextColorUpdate)
            {
                this.UpdateLatestText(model);
            }
            else if (deviceNode.IsTextColorUpdate == false)
            {
                /// <summary>
                /// A method to map <c>OldText</c> when updating non-updated data.
                /// </summary>
                this.RelocateOldText(model);
            }
            // Invalidate forces the custom text colours to be drawn again.
            treeViewAdv.Invalidate(false);
        }
        /// <summary>
        /// Pass the latest value of OldText(initial value of Text) in Node and initialize.
        /// </summary>
        /// <param name="model"></param>
        public void RelocateOldText(TreeModel model)
        {
            foreach (ColumnNode registerNode in model.Nodes)
            {
                if (registerNode.IsLatestChangedValue)
                {
                    registerNode.OldText = registerNode.LatestChangeValue;
                }
                foreach (ColumnNode fieldNode in registerNode.Nodes)
                {
                    if (fieldNode.IsLatestChangedValue)
                    {
                        if (fieldNode.ComboBoxValue == null)
                        {
                            fieldNode.OldText = fieldNode.LatestChangeValue;
                        }
                        else if (fieldNode.ComboBoxValue != null)
                        {
                            fieldNode.OldEnumeratedValueText = fieldNode.LatestChangeValue;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets the refresh value (node.text) of the first node in the TreeModel list as OldText.
        /// </summary>
        /// <param name="model"></param>
        public void ResetOldText(TreeModel model)
        {
            foreach (ColumnNode registerNode in model.Nodes)
            {
                registerNode.OldText = registerNode.Text;
                foreach (ColumnNode fieldNode in registerNode.Nodes)
                {
                    if (fieldNode.ComboBoxValue == null)
                    {
                        fieldNode.OldText = fieldNode.Text;
                    }
                    else if (fieldNode.ComboBoxValue != null)
                    {
                        fieldNode.OldEnumeratedValueText = fieldNode.EnumeratedValueText;
                    }
                }
            }
        }
        /// <summary>
        /// Updates the contents of <c>Text</c> updated in the child and parent nodes in real time
        /// into <c>LatestChangeValue</c> containing one value before update.
        /// </summary>
        /// <param name="model"></param>
        public void UpdateLatestText(TreeModel model)
        {
            foreach (ColumnNode registerNode in model.Nodes)
            {
                if (registerNode.OldText != registerNode.Text)
                {
                    registerNode.LatestChangeValue = registerNode.OldText;
                    registerNode.IsLatestChangedValue = true;
                }
                else
                {
                    registerNode.IsLatestChangedValue = false;
                }

                foreach (ColumnNode fieldNode in registerNode.Nodes)
                {
                    if (fieldNode.OldText != fieldNode.Text && fieldNode.ComboBoxValue == null)
                    {
                        fieldNode.LatestChangeValue = fieldNode.OldText;
                        fieldNode.IsLatestChangedValue = true;
                    }
                    else if (fieldNode.OldEnumeratedValueText != fieldNode.EnumeratedValueText && fieldNode.ComboBoxValue != null)
                    {
                        fieldNode.LatestChangeValue = fieldNode.OldEnumeratedValueText;
                        fieldNode.IsLatestChangedValue = true;
                    }
                    else
                    {
                        fieldNode.IsLatestChangedValue = false;
                    }
                }
            }
        }
        /// <summary>
        /// A method that writes the flip value of the checkbox value to the device when changing the overwrite flip value of the checkbox.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        /// <param name="portNum"></param>
        public void ChangeRegisterCheckBoxValue(object obj, TreePathEventArgs e, int portNum, TreeModel model)
        {
            if (!(obj is NodeCheckBox)) return;
            ColumnNode subject = e.Path.LastNode as ColumnNode;
            if (subject == null) return;
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            // The first node of the path is taken as the register, since field nodes sit directly
            // under register nodes.
            ColumnNode parent = e.Path.FirstNode as ColumnNode;
            this.ResetOldText(model);
            int maxBit = this.GetMaxMinBit(subject.BitRange, 0);
            int minBit = this.GetMaxMinBit(subject.BitRange, 1);

            try
            {
                /// <summary>
                /// A method that writes an updated value to the field value and writes it to the register value.
                /// </summary>
                SetCheckBoxValue(portNum, parent.Value, parent.Address, maxBit, minBit, parent);
                /// <summary>
                /// Reads back the register value of the parent after writing the check box value.
                /// </summary>
                parent.Value = this.GetRegisterValue(portNum, parent.Address, parent.Size, parent.Access, timeout);
                /// <summary>
                /// Sets the text displayed in the reflection area of the written value.
                /// </summary>
                parent.Text = ConvertRegisterValue2Text(parent.Value);
            }
            catch (SocketException)
            {
                using (OpenForm openDeviceForm = new OpenForm())
                {
                    openDeviceForm.TopMost = false;
                    MessageBox.Show(
                        "Unable to communicate with Sylatia. "
                        + "PeripheralWindow was closed.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                Application.Exit();
            }
            subject.FieldValue = GetFieldValue(maxBit, minBit, parent.Value, subject.Access);
            /// <summary>
            /// Change the value of the text string to 0x1 when updating the overwrite value of the checkbox.
            /// </summary>
            if (subject.FieldValue == 1 && subject.Access != "write-only")
            {
                subject.Text = "0x1";
                subject.CheckState = CheckState.Checked;
            }
            else
            {
                subject.Text = "0x0";
                subject.CheckState = CheckState.Unchecked;
            }
            this.UpdateLatestText(model);
        }
        /// <summary>
        /// Checkbox variant of SetFieldValue. The first byte spanned by the field is taken as the
        /// current value, and the field's bits in it are inverted, so the write toggles the bit the
        /// hardware currently reports.
        /// </summary>
        private void SetCheckBoxValue(int portNum, List<byte> registerValueList, int registerAddress, int minBit, int maxBit, ColumnNode parent)
        {
            int startByte = GetStartBit(minBit);
            int endByte = GetEndBit(maxBit);
            List<byte> splitRegisterValueList = new List<byte>();
            for (int regNum = 0; regNum < registerValueList.Count(); regNum++)
            {
                if (regNum >= startByte / 8 && regNum <= endByte / 8)
                {
                    splitRegisterValueList.Add(registerValueList[regNum]);
                }
            }
            byte fieldValueByte = splitRegisterValueList[0];
            //Move checkbox bit
            List<byte> fieldValueList = MoveBitFieldatCheck(minBit, maxBit, startByte, endByte, fieldValueByte);
            //Make Mask
            List<byte> registerMaskList = GetMaskedRegisterList(minBit, maxBit, splitRegisterValueList, fieldValueList, startByte, endByte);
            //Set Value to Whole Regitser
            List<byte> registerSetValueList = GetRegisterValueAfterWritedField(registerMaskList, registerValueList, startByte, endByte);
            if (parent.WriteOrder == WriteOrder.FieldByteOnly)
            {
                this.SetFieldByteOnly(portNum, registerAddress, minBit, registerMaskList);
            }
            else
            {
                this.SetByWriteOrder(portNum, parent, registerSetValueList, registerAddress);
            }
        }
        /// <summary>
        /// Writes the merged bytes starting at the byte that contains minBit. Example: minBit 12 on
        /// a register at 0x40 starts writing at 0x41, one byte per list entry, in ascending address
        /// order.
        /// </summary>
        protected void SetFieldByteOnly(int portNum, int registerAddress, int minBit, List<byte> fieldValueList)
        {
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            int address = registerAddress + (minBit / 8);

            foreach (byte value in fieldValueList)
            {
                uint mask = value;
                CommandTransceiver.SetMemory(portNum, (ushort)address, (byte)mask, timeout);
                address++;
            }
        }
        /// <summary>
        /// Flips every bit of fieldValueByte that lies in [minBit, maxBit] within [start, end).
        /// Example: minBit 2, maxBit 2, byte 0x04 gives 0x00. Only one byte is produced, so this
        /// suits fields that fit inside a single byte.
        /// </summary>
        protected List<byte> MoveBitFieldatCheck(int minBit, int maxBit, int start, int end, byte fieldValueByte)
        {
            int bitCount = 0;
            List<byte> fieldValueList = new List<byte>();
            while (start < end)
            {
                if (minBit <= start && start <= maxBit)
                {
                    fieldValueByte ^= (byte)(1 << bitCount);
                }
                bitCount++;
                start++;
            }
            fieldValueList.Add(fieldValueByte);
            return fieldValueList;
        }
        /// <summary>
        /// A method that writes the selection value to the comboBox value after changing the overwrite of the comboBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="portNum"></param>
        public void ChangeRegisterComboBoxValue(object sender, EventArgs e, int portNum, Peripheral peripheral, TreeModel model)
        {
            if (!(sender is NodeComboBox)) return;
            NodeComboBox nodeComboBox = sender as NodeComboBox;
            // Return when the comboBox is not attached to a tree
            if (nodeComboBox.Parent == null) return;
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            this.ResetOldText(model);
            /// <summary>
            /// A variable that represents a combo box selection.
            /// </summary>
            ColumnNode combo = nodeComboBox.Parent.CurrentNode.Tag as ColumnNode;
            int startBit = this.GetMaxMinBit(combo.BitRange, 1);
            int endBit = this.GetMaxMinBit(combo.BitRange, 0);
            ColumnNode parent = combo.Parent as ColumnNode;
            int comboCount = 0;
            /// <summary>
            /// The selected numeric value of the comboBox.
            /// </summary>
            uint value = 0;
            /// <summary>
            /// Gets the selected numeric value of the comboBox as a uint type.
            /// </summary>
            foreach (string comboString in combo.RegisterComboBox)
            {
                if (comboString == combo.Text)
                {
                    value = combo.ComboBoxValue[comboCount];
                    break;
                }
                comboCount++;
            }
            try
            {
                SetFieldValue(portNum, parent.Value, parent.Address, startBit, endBit, value, parent, timeout);
                // A write-only register cannot be read back, so its text is rebuilt from the bytes
                // it had before the write.
                if (parent.Access != "write-only")
                {
                    parent.Value = GetRegisterValue(portNum, combo.Address, parent.Size, parent.Access, timeout);
                    parent.Text = ConvertRegisterValue2Text(parent.Value);
                }
                else
                {
                    parent.Text = ConvertRegisterValue2Text(parent.Value);
                }
            }
            catch (SocketException)
            {
                using (OpenForm openDeviceForm = new OpenForm())
                {
                    openDeviceForm.TopMost = false;
                    MessageBox.Show(
                        "Unable to communicate with Sylatia. "
                        + "PeripheralWindow was closed.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                Application.Exit();
                Environment.Exit(0);
            }

            uint comboResult = GetFieldValue(startBit, endBit, parent.Value, combo.Access);
            int comboNum = this.GetIndexFromComboBoxValueList(comboResult, combo.ComboBoxValue);
            CheckUndefinedEnumeratedValue(
                combo.ComboBoxValue, combo.RegisterComboBox,
                comboNum, comboResult,
                peripheral, parent.PropertyName, combo.PropertyName, combo.Address
            );

            combo.EnumeratedValue = comboResult;
            combo.EnumeratedValueText = comboResult.ToString();
            combo.Text = combo.RegisterComboBox[comboNum];
            // A changed value records the previous one; an unchanged value restores the earlier
            // highlight, as in ReloadPeripheralWindow.
            if (combo.OldEnumeratedValueText != combo.EnumeratedValueText)
            {
                this.UpdateLatestText(model);
            }
            else if (combo.OldEnumeratedValueText == combo.EnumeratedValueText)
            {
                this.RelocateOldText(model);
            }
        }
        /// <summary>
        /// A method that moves the bit of <c>fieldValue</c> to the desired location.
        /// </summary>
        /// <param name="minBit"></param>
        /// <param name="maxBit"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        protected List<byte> MoveBitField(int minBit, int maxBit, int start, int end, uint fieldValue)
        {
            /// <summary>
            /// A declared variable indicating the fieldValue movement index of the write range is included.
            /// </summary>
            int cursor = 0;
            /// <summary>
            /// A declared variable indicating the bit index of fieldValue.
            /// </summary>
            int bitCount = 0;
            List<byte> fieldValueByteList = new List<byte>();
            byte fieldValueByte = 0;
            while (start < end)
            {
                if (minBit <= start && start <= maxBit)
                {
                    // The byte is flushed only when another field bit needs to be placed. Trailing
                    // positions past maxBit therefore never produce an extra empty byte; the last
                    // partial byte is added after the loop.
                    if (cursor == 8)
                    {
                        cursor = 0;
                        fieldValueByteList.Add(fieldValueByte);
                        fieldValueByte = 0;
                    }
                    /// <summary>
                    /// Declared variables indicating the position to which fieldValue is transferred are included.
                    /// bin 001 >> 1 : 010
                    /// </summary>
                    if (((ulong)fieldValue & ((ulong)1 << bitCount)) != 0)
                    {
                        fieldValueByte |= (byte)(1 << cursor);
                    }
                    bitCount++;
                }
                cursor++;
                start++;
            }
            fieldValueByteList.Add(fieldValueByte);
            return fieldValueByteList;
        }
        /// <summary>
        /// <para> Method to write field value using device's register value and node information.</para>
        /// </summary>
        /// <param name="portNum"></param>
        /// <param name="registerValueList"></param>
        /// <param name="registerAddress"></param>
        /// <param name="minBit"></param>
        /// <param name="maxBit"></param>
        /// <param name="fieldValue"></param>
        /// <param name="parent"></param>
        /// <param name="timeout"></param>
        protected void SetFieldValue(int portNum, List<byte> registerValueList, int registerAddress, int minBit, int maxBit, uint fieldValue, ColumnNode parent, int timeout)
        {
            /// <summary>
            /// Lower end of bits stored in register.
            /// </summary>
            int start = GetStartBit(minBit);
            /// <summary>
            /// Upper end of bits stored in register.
            /// </summary>
            int end = GetEndBit(maxBit);
            List<byte> splitRegisterValueList = new List<byte>();
            for (int regNum = 0; regNum < registerValueList.Count(); regNum++)
            {
                // The bytes spanned by the field, from start/8 to end/8 inclusive, are copied so
                // the merge can work on them alone.
                if (regNum >= start / 8 && regNum <= end / 8)
                {
                    splitRegisterValueList.Add(registerValueList[regNum]);
                }
            }
            //Move field bits
            List<byte> fieldValueList = MoveBitField(minBit, maxBit, start, end, fieldValue);
            //Make Mask
            List<byte> registerMaskList = GetMaskedRegisterList(minBit, maxBit, splitRegisterValueList, fieldValueList, start, end);
            //Set Value to Whole Regitser
            List<byte> registerSetValueList = GetRegisterValueAfterWritedField(registerMaskList, registerValueList, start, end);
            // FieldByteOnly registers receive only the bytes the field spans. Every other order
            // writes the full rebuilt register.
            if (parent.WriteOrder == WriteOrder.FieldByteOnly)
            {
                this.SetFieldByteOnly(portNum, registerAddress, minBit, registerMaskList);
            }
            else
            {
                this.SetByWriteOrder(portNum, parent, registerSetValueList, registerAddress);
            }
        }
        /// <summary>
        /// Splices the merged bytes back into a full-length copy of the register. Only indexes in
        /// [start/8, end/8) take values from the mask list, in order; all other bytes keep the
        /// value last read. The result always has the same length as registerValueList, so
        /// write-back covers the whole register.
        /// </summary>
        protected List<byte> GetRegisterValueAfterWritedField(List<byte> registerMaskList, List<byte> registerValueList, int start, int end)
        {
            List<byte> registerSetValueList = new List<byte>();
            int count = 0;
            for (int num = 0; num < registerValueList.Count(); num++)
            {
                if (num >= start / 8 && num < end / 8)
                {
                    registerSetValueList.Add(registerMaskList[count]);
                    count++;
                }
                else
                {
                    registerSetValueList.Add(registerValueList[num]);
                }
            }
            return registerSetValueList;
        }
        /// <summary>
        /// LowerByte writes byte 0 first at the register's base address and moves upward.
        /// HigherByte starts at base + size/8 - 1 and moves downward. The list is reversed so that
        /// the last byte is still written to the highest address. Reverse changes the caller's
        /// list. Any other WriteOrder value writes nothing here.
        /// </summary>
        protected void SetByWriteOrder(int portNum, ColumnNode parent, List<byte> registerValueList, int registerAddress)
        {
            int timeout = CommandTransceiver.GetTimeoutValue(portNum);
            if (parent.WriteOrder == WriteOrder.LowerByte)
            {
                foreach (byte item in registerValueList)
                {
                    CommandTransceiver.SetMemory(portNum, (ushort)registerAddress, item, timeout);
                    registerAddress++;
                }
            }
            else if (parent.WriteOrder == WriteOrder.HigherByte)
            {
                registerAddress = registerAddress + parent.Size / 8 - 1;
                registerValueList.Reverse();
                foreach (byte item in registerValueList)
                {
                    CommandTransceiver.SetMemory(portNum, (ushort)registerAddress, item, timeout);
                    registerAddress--;
                }
            }
        }
        /// <summary>
        /// Rounds a bit number down to the first bit of its byte. Example: minBit 10 gives 8.
        /// Callers divide the result by 8 to get a byte index into the register value list.
        /// </summary>
        protected int GetStartBit(int minBit)
        {
            return (int)(minBit / 8) * 8;
        }
        /// <summary>
        /// Returns the bit just past the byte that holds maxBit. Example: maxBit 10 gives 16, and
        /// maxBit 7 gives 8. end/8 is therefore one past the last byte index the field touches.
        /// </summary>
        protected int GetEndBit(int maxBit)
        {
            return ((int)(maxBit / 8) + 1) * 8;
        }
        /// <summary>
        /// For each masked byte, clears the masked bits and ORs in the prepared field bits.
        /// Example: register 0xFF, mask 0x38 and field byte 0x28 give 0xEF. registerValue is
        /// changed in place as well as copied into the result. fieldValue must have at least as
        /// many bytes as mask.
        /// </summary>
        protected List<byte> GetMaskRegister(List<byte> registerValue, List<byte> fieldValue, List<byte> mask)
        {
            List<byte> registerValueList = new List<byte>();
            for (int regNum = 0; regNum < mask.Count(); regNum++)
            {
                registerValue[regNum] = (byte)(registerValue[regNum] & ~mask[regNum]);
                registerValue[regNum] = (byte)(registerValue[regNum] | fieldValue[regNum]);
                registerValueList.Add(registerValue[regNum]);
            }
            return registerValueList;
        }
        /// <summary>
        /// Builds one mask byte per byte spanned by the field, then merges the field bits into the
        /// current register bytes through those masks. The first byte's mask starts at minBit%8 and
        /// each following byte starts at bit 0. Only the last byte stops at maxBit%8; earlier bytes
        /// run to bit 7. Example: minBit 3, maxBit 5 gives the single mask 0x38. minBit 4, maxBit
        /// 11 gives masks 0xF0 and 0x0F.
        /// </summary>
        protected List<byte> GetMaskedRegisterList(int minBit, int maxBit, List<byte> registerValueByteList, List<byte> fieldValueList, int start, int end)
        {
            List<byte> bitMaskList = new List<byte>();
            int registerMin = minBit % 8, registerMax;
            while (end - start > 8)
            {
                registerMax = 7;
                bitMaskList.Add(this.GetByteFromBitArray(MakeMask(registerMin, registerMax)));
                registerMin = 0;
                // maxBit and end are local copies stepped down a byte at a time, so the last mask
                // can take maxBit%8 from the remaining byte.
                maxBit = maxBit - 8;
                end = end - 8;
            }
            registerMax = maxBit % 8;
            bitMaskList.Add(this.GetByteFromBitArray(MakeMask(registerMin, registerMax)));
            return GetMaskRegister(registerValueByteList, fieldValueList, bitMaskList);
        }
        /// <summary>
        /// The method displays all the peripheral child and parent node property values in the peripheral
        /// window when the value of the peripheral select list is changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="treeViewAdv"></param>
        /// <param name="model"></param>
        /// <param name="descriptionBox"></param>
        /// <param name="peripheral"></param>
        /// <param name="portNum"></param>
        public void PeripheralSelectListChange(
            object sender,
            EventArgs e,
            TreeViewAdv treeViewAdv,
            TreeModel model,
            TextBox descriptionBox,
            Peripheral peripheral,
            int portNum,
            NodeComboBox registerComboBox)
        {
            if (!(sender is ComboBox)) return;
            if (peripheral == null) return;

            // BeginUpdate holds back repainting while the model is cleared and refilled; EndUpdate
            // must follow, so the tree shows the result.
            treeViewAdv.BeginUpdate();
            model.Nodes.Clear();

            try
            {
                this.StoringTreeView(peripheral, model, portNum, treeViewAdv, registerComboBox);
            }
            catch (SocketException)
            {
                using (OpenForm openDeviceForm = new OpenForm())
                {
                    openDeviceForm.TopMost = false;
                    MessageBox.Show(
                        "Unable to communicate with Sylatia. "
                        + "PeripheralWindow was closed.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                Application.Exit();
                Environment.Exit(0);
            }
            treeViewAdv.EndUpdate();
            // The description belonged to a node that no longer exists.
            descriptionBox.Text = null;
        }
        /// <summary>
        /// Read the register value from the device and reflect it in the peripheral window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="auto"></param>
        /// <param name="model"></param>
        public void ClickReload(object sender, EventArgs e, CheckBox auto, TreeModel model, int portNum, TreeViewAdv treeViewAdv, Peripheral peripheral, System.Windows.Forms.Timer timer)
        {
            if (!(sender is Button)) return;

            // The Reload button does nothing while auto refresh is on, because the timer already
            // reloads.
            if (auto.Checked == false)
            {
                try
                {
                    ReloadPeripheralWindow(model, portNum, treeViewAdv, peripheral, timer);
                }
                catch (SocketException)
                {
                    using (OpenForm openDeviceForm = new OpenForm())
                    {
                        openDeviceForm.TopMost = false;
                        MessageBox.Show(
                            "Unable to communicate with Sylatia. "
                            + "PeripheralWindow was closed.",
                            "Peripheral Window Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }

                    Application.Exit();
                    Environment.Exit(0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    MessageBox.Show(
                        "The read value is not present in the field enumeration list."
                        + "The XML file and the board's peripherals may not match.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    Application.Exit();
                    Environment.Exit(0);
                }
                catch (Exception)
                {
                    Application.Exit();
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Update the window contents of selected peripherals at regular intervals (default: 1000ms)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="auto"></param>
        /// <param name="model"></param>
        /// <param name="portNum"></param>
        /// <param name="treeViewAdv"></param>
        public void TimerTick(object sender, EventArgs e, CheckBox auto, System.Windows.Forms.Timer timer, TreeModel model, int portNum, TreeViewAdv treeViewAdv, Peripheral peripheral)
        {
            if (!(sender is System.Windows.Forms.Timer)) return;
            if (auto.Checked == true)
            {
                try
                {
                    ReloadPeripheralWindow(model, portNum, treeViewAdv, peripheral, timer);
                }
                catch (SocketException)
                {
                    // The timer is stopped before the modal message, so further ticks cannot start
                    // new reloads while the message waits.
                    timer.Stop();

                    MessageBox.Show(
                        "Unable to communicate with Sylatia. "
                        + "PeripheralWindow was closed.",
                        "Peripheral Window Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    Application.Exit();
                    Environment.Exit(0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    timer.Stop();

                    using (OpenForm openDeviceForm = new OpenForm())
                    {
                        openDeviceForm.TopMost = false;
                        MessageBox.Show(
                            "The read value is not present in the field enumeration list."
                            + "The XML file and the board's peripherals may not match.",
                            "Peripheral Window Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }

                    Application.Exit();
                    Environment.Exit(0);
                }
                catch (Exception)
                {
                    Application.Exit();
                    Environment.Exit(0);
                }
            }
        }
        /// <summary>
        /// Records which column was double-clicked. Only "Value" is reported; other columns give an
        /// empty string, and a click outside a control gives null.
        /// </summary>
        public void GetDoubleClickedColumn(object obj, TreeNodeAdvMouseEventArgs e, out string column)
        {
            /// <summary>
            /// The header of the double-clicked column, used to decide whether a node may expand or collapse.
            /// </summary>
            column = null;
            if (!(obj is TreeViewAdv) || e.Control == null) return;
            if (e.Control.ParentColumn.Header == "Value")
            {
                column = e.Control.ParentColumn.Header;
            }
            else
            {
                column = "";
            }
        }

        /// <summary>
        /// A double-click used to edit the Value column would also expand or collapse the node.
        /// Collapsing the node again undoes that expansion.
        /// </summary>
        public void StopValueColumnCollapsed(object obj, TreeViewAdvEventArgs e, string column)
        {
            if (!(obj is TreeViewAdv)) return;
            if (column == "Value") e.Node.Collapse();
        }

        /// <summary>
        /// Draws nodes red when their text differs from the snapshot; read-only nodes are drawn in
        /// a paler red. Nodes never snapshotted, with both old values null, keep the default
        /// colour.
        /// </summary>
        public void CompareReloadValue(object obj, DrawEventArgs e)
        {
            if (!(obj is TreeViewAdv)) return;
            ColumnNode nodeTag = e.Node.Tag as ColumnNode;
            if (nodeTag == null) return;
            if (nodeTag.OldText == null && nodeTag.OldEnumeratedValueText == null) return;
            // Change font color to red on register value update
            if ((nodeTag.OldText != nodeTag.Text && nodeTag.ComboBoxValue == null) ||
                (nodeTag.OldEnumeratedValueText != nodeTag.EnumeratedValueText && nodeTag.ComboBoxValue != null)
            )
            {
                if (nodeTag.Access != "read-only")
                {
                    e.TextColor = Color.Red;
                }
                else
                {
                    e.TextColor = Color.PaleVioletRed;
                }
            }
        }
        /// <summary>
        /// Alt+Down opens the enumeration editor when the selected node has a combo list.
        /// </summary>
        public void Button1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e, NodeComboBox nodeComboBox)
        {
            if (e.Alt && e.KeyCode == Keys.Down)
            {
                if ((sender as TreeViewAdv)?.SelectedNode?.Tag is ColumnNode columnNode &&
                    columnNode.ComboBoxValue != null)
                {
                    nodeComboBox.BeginEdit();
                }
            }
        }
        /// <summary>
        /// Marks Alt+Down as handled, so the key is not processed any further.
        /// </summary>
        public void CancelKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.KeyCode == Keys.Down)
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// The selected peripheral name is saved when the window closes.
        /// </summary>
        public void CloseForm(object sender, FormClosingEventArgs e, string selectItem)
        {
            // Only closing an OpenForm saves the setting.
            if (!(sender is OpenForm)) return;
            WriteConfigFile(selectItem);
        }
    }
}

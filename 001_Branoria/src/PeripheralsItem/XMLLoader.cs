/*
 * Turns a CMSIS-SVD style device description into the peripheral model. LoadXML deserializes the
 * file into the nested Element classes. CheckCMSISFormat walks that tree and throws
 * FormatException at the first missing required tag. PartingDataXML then copies the tree into
 * Peripherals, Peripheral, Register, Field and EnumeratedValue objects, parsing numeric text with
 * StringToInt. It dereferences names, bit ranges and lists without checking them, so it depends on
 * the check having passed. Registers whose names contain [%s] are merged into one wide register
 * whose fields repeat once per array element with shifted bit ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace Branoria.PeripheralsItem
{
    /// <summary>
    /// XMLファイル読み込みクラス
    /// </summary>
    public class XMLLoader
    {

        /// <summary>
        /// xmlをXMLLoader型に変換
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public DeviceElement LoadXML(string filePath)
        {
            // The reader is disposed when the using block ends, after Deserialize has consumed the
            // stream; a missing file throws from the StreamReader constructor, and XML that does
            // not fit DeviceElement makes Deserialize throw InvalidOperationException.
            using (StreamReader sr = new System.IO.StreamReader(filePath))
            {
                // Tag names come from the Xml attributes on DeviceElement and its nested classes;
                // elements with other names are skipped by the serializer.
                XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DeviceElement));

               
                return (DeviceElement)serializer.Deserialize(sr);
            }
        }

        /// <summary>
        /// String文字列をInt文字列に変換
        /// </summary>
        /// <param name="value">変換を行うString文字列</param>
        /// <returns>変換したInt文字列</returns>
        public int StringToInt(string value)
        {
            // A missing tag deserializes to null and maps to 0 here, so absent numbers such as dim
            // or an address block offset read as zero rather than failing.
            if (value == null)
            {
                return 0;
            }

            // Only the 0x and 0X prefixes select base 16, and Convert.ToInt32 accepts the prefix
            // itself: "0x40" gives 64, "40" gives 40. Hex values with the top bit set wrap, so
            // "0xFFFFFFFF" gives -1, and text with other characters throws FormatException.
            if (value.StartsWith("0x") || value.StartsWith("0X"))
            {
                //16進数変換
                return System.Convert.ToInt32(value, 16);
            }

            //10進数変換
            return System.Convert.ToInt32(value, 10);
        }

        public int OutputBitRangeSize(string bitRange)
        {
            // Collects every run of digits in order, so "[7:4]" yields {7, 4} and the width is 7 -
            // 4 + 1 = 4, while "[3:3]" gives 1. The first number must be the higher bit, and a
            // string with fewer than two digit runs throws IndexOutOfRangeException at the array
            // access.
            int[] matchingResult = System.Text.RegularExpressions.Regex
                                                                  .Matches(bitRange, "[0-9]+")
                                                                  .Cast<Match>()
                                                                  .Select(m => int.Parse(m.Value))
                                                                  .ToArray();
            return matchingResult[0] - matchingResult[1] + 1;
        }

        /// <summary>
        /// descriptionから書き込み順序を取得
        /// </summary>
        /// <param name="description">元のdescription</param>
        /// <param name="newDescription">書き込み順序を消したdescription</param>
        protected WriteOrder GetWriteOrder(string description, string newDescription)
        {
            // A missing description is handled as empty text, which ends in FieldByteOnly.
            if (description == null)
            {
                description = "";
            }

            string descriptionTrim = description.Trim();
            
            // The tag counts only at the very start after trimming, so "  [WH] Data" gives
            // HigherByte; Replace removes every occurrence of the tag, not only the leading one.
            if (descriptionTrim.StartsWith("[WH]") == true)
            {
                newDescription = descriptionTrim.Replace("[WH]","");
                return WriteOrder.HigherByte;
            }
            else if (descriptionTrim.StartsWith("[WL]") == true)
            {
                newDescription = descriptionTrim.Replace("[WL]","");
                return WriteOrder.LowerByte;
            }
            else if ((descriptionTrim.Contains("[WH]") == true) || (descriptionTrim.Contains("[WL]") == true))
            {
                  // A tag anywhere except the start is rejected rather than ignored, so "Data
                  // [WL]" stops loading with this FormatException; a description that starts with
                  // [WH] and also contains [WL] never reaches this test and is read as HigherByte.
                  throw new System.FormatException("The position of the write order keyword is incorrect." 
                                                 + "Please put it at the beginning of <description>.");
            }
            
            // Untagged descriptions, including empty ones, map to FieldByteOnly.
            newDescription = descriptionTrim;
            return WriteOrder.FieldByteOnly;
        }

        /// <summary>
        /// 必須項目がそろっているかの確認
        /// </summary>
        /// <param name="dataXML">XMLLoader型の値</param>
        public static void CheckCMSISFormat(DeviceElement dataXML)
        {
            // A null tree or a missing width tag fails with a FormatException that carries no
            // message, unlike the tag checks below.
            if (dataXML == null)
            {
                throw new System.FormatException();
            }
            if (dataXML.Width == null)
            {
                throw new System.FormatException();
            }

            // Each later error appends the names and values of the offending item to this text, so
            // the message identifies where the file is wrong.
            const string CHECK_ERROR = "The content of the XML file is incorrect.\n" +
                                       "The usage of tags in the following peripherals/registers is different from the " +
                                       "CMSIS-SVD definition.\n\n";

            // The loops rely on every list property being non-null; foreach over a null list would
            // throw NullReferenceException instead of FormatException.
            foreach (PeripheralsElement peripherals in dataXML.Peripherals)
            {
                foreach (PeripheralElement peripheral in peripherals.Peripheral)
                {
                    // A peripheral needs exactly one addressBlock, a name and a non-empty
                    // baseAddress; an empty-string name still passes, since only null is tested.
                    if (  (peripheral.AddressBlock.Count() != 1) || (peripheral.Name        == null) 
                       || (string.IsNullOrEmpty(peripheral.BaseAddress) == true))
                    {
                        throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                    + "\nBaseAddress: " + peripheral.BaseAddress));
                    }

                    foreach (RegistersElement registers in peripheral.Registers)
                    {
                        foreach (RegisterElement register in registers.Register)
                        {
                            // A register needs a name, a non-empty addressOffset and a non-empty
                            // size; an array register, whose name contains [%s], also needs
                            // non-empty dim and dimIncrement so PartingDataXML can expand it.
                            if (  (register.Name        == null) || (string.IsNullOrEmpty(register.AddressOffset) == true)
                               || (string.IsNullOrEmpty(register.Size) == true))
                            {
                                throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                           + "\nRegister: " + register.Name + "\nAddressOffset: " + register.AddressOffset + "\nSize: " + register.Size));

                            }
                            else if ((register.Name.Contains("[%s]")==true) && ((string.IsNullOrEmpty(register.Dim)==true) 
                                    || ((string.IsNullOrEmpty(register.DimIncrement) == true))))
                            {
                                throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                           + "\nRegister: " + register.Name + "\nAddressOffset: " + register.AddressOffset + "\nSize: " + register.Size));

                            }

                            // A fields tag with no field children is an error, while a register
                            // with no fields tag at all passes.
                            foreach (FieldsElement fields in register.Fields)
                            {
                                if(fields.Field.Count() == 0)
                                {
                                    throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                                + "\nRegister: " + register.Name));
                                }

                                foreach (FieldElement field in fields.Field)
                                {
                                    // Each field needs a name and a bitRange; the bitRange text is
                                    // not checked for two numbers here, so OutputBitRangeSize can
                                    // still throw on it later.
                                    if ((field.Name == null) || (string.IsNullOrEmpty(field.BitRange) == true))
                                    {

                                        throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                                    + "\nRegister: " + register.Name 
                                                                                                    + "\nField: " + field.Name + "\nSize: " + field.BitRange));
                                    }
                                    else if ((field.EnumeratedValues.Count() != 0) && (field.EnumeratedValues.Count() <= 2))
                                    {
                                        // Enumerated values are checked only when a field has one
                                        // or two enumeratedValues tags; with three or more this
                                        // block is skipped. Each checked tag must hold at least
                                        // one value, and each value needs non-empty value text
                                        // unless isDefault is true.
                                        foreach (EnumeratedValuesElement enumeratedValues in field.EnumeratedValues)
                                        {
                                            if (enumeratedValues.EnumeratedValue.Count() == 0)
                                            {
                                                throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                                            + "\nRegister: " + register.Name 
                                                                                                            + "\nField: " + field.Name));
                                            }
                                            else
                                            {
                                                foreach (EnumeratedValueElement enumeratedValue in enumeratedValues.EnumeratedValue)
                                                {
                                                    if((string.IsNullOrEmpty(enumeratedValue.Value)==true) 
                                                        && (enumeratedValue.IsDefault != true))
                                                    {
                                                        throw new System.FormatException(CHECK_ERROR + string.Format($"Peripheral: " + peripheral.Name
                                                                                                                     + "\nRegister: " + register.Name 
                                                                                                                     + "\nField: " + field.Name 
                                                                                                                     + "\nEnumeratedValue: "+ enumeratedValue.Value));
                                                    }
                                                } 
                                            }
                                            
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// XML分割メソッド
        /// </summary>
        /// <param name="dataXML">XMLLoader型に変換した値</param>
        /// <returns>Peripherals型の値</returns>
        public Peripherals PartingDataXML(DeviceElement dataXML)
        {
            //戻り値
            Peripherals retPeripherals = new Peripherals();
            
            // A null tree returns an empty Peripherals rather than throwing.
            if (dataXML != null)
            {
                //peripherals一覧
                foreach (PeripheralsElement peripherals in dataXML.Peripherals)
                {
                    //peripheral情報
                    Peripheral addPeripheral = null;

                    foreach (PeripheralElement peripheral in peripherals.Peripheral)
                    {
                        // One Peripheral is built per addressBlock and each one gets the full
                        // register list; after CheckCMSISFormat there is exactly one block, so
                        // each peripheral appears once. Offset and size come from the block, the
                        // base address from the peripheral.
                        foreach (var addressBlock in peripheral.AddressBlock)
                        {
                            addPeripheral = new Peripheral(peripheral.Name,
                                                           peripheral.Description,
                                                           StringToInt(peripheral.BaseAddress),
                                                           StringToInt(addressBlock.Offset),
                                                           StringToInt(addressBlock.Size),
                                                           false);
                            // Added before its registers are filled; they still show in the list
                            // because the same object is shared.
                            retPeripherals.AddPeripheral(addPeripheral);

                            foreach (RegistersElement registers in peripheral.Registers)
                            {
                                Register addRegister;

                                foreach (RegisterElement register in registers.Register)
                                {
                                    // The local registerSize is the file's value;
                                    // CombineArrayRegister computes its own size for the merged
                                    // register without changing this variable, and
                                    // CombineArrayField receives this original value.
                                    string registerName        = register.Name;
                                    int registerSize           = StringToInt(register.Size);
                                    string description         = "";
                                    int addressOffset          = StringToInt(register.AddressOffset);
                                    // The write order comes from a leading [WH] or [WL] in the
                                    // description, and a misplaced tag throws FormatException that
                                    // ends the whole load; the Register is still given the
                                    // unmodified description text.
                                    WriteOrder writeOrder      = GetWriteOrder(register.Description, description);

                                    // Array registers are detected by the literal [%s] in the
                                    // name, the same test CheckCMSISFormat uses to require dim and
                                    // dimIncrement.
                                    if (registerName.Contains("[%s]") == true)
                                    {
                                        int dim                   = StringToInt(register.Dim);
                                        int dimIncrement          = StringToInt(register.DimIncrement);
                                        // CombineArrayRegister hands back the same new register
                                        // both through its out parameter and its return value.
                                        addRegister               = CombineArrayRegister(registerName,register.Description,
                                                                                         addressOffset, registerSize, 
                                                                                         register.Access, writeOrder,
                                                                                         dim, dimIncrement, out addRegister);

                                        addPeripheral.AddRegister(addRegister);
                                        // Runs after the register is attached and adds dim copies
                                        // of each field to it.
                                        CombineArrayField(register, addRegister, registerSize, dim, dimIncrement);
                                    }
                                    else
                                    {
                                        // A plain register keeps its name and the size value from
                                        // the file as given.
                                        addRegister = new Register(register.Name,
                                                                   register.Description,
                                                                   addressOffset,
                                                                   registerSize,
                                                                   register.Access,
                                                                   writeOrder);

                                        addPeripheral.AddRegister(addRegister);

                                        foreach (FieldsElement fields in register.Fields)
                                        {
                                            foreach (FieldElement field in fields.Field)
                                            {
                                                Field addField;
                                                // Width from the bit range, e.g. "[15:8]" gives 8.
                                                int bitRangeSize    = OutputBitRangeSize(field.BitRange);
                                                addField            = new Field(field.Name,
                                                                                field.Description,
                                                                                bitRangeSize,
                                                                                field.BitRange,
                                                                                field.Access);

                                                // Attached before its enumerated values are added;
                                                // since the Field object is shared, they still
                                                // appear on the register's field.
                                                addRegister.AddField(addField);

                                                // Every enumeratedValue of every enumeratedValues
                                                // tag is copied in file order, with value text left
                                                // unparsed.
                                                if (field.EnumeratedValues.Count() != 0)
                                                {
                                                    foreach (EnumeratedValuesElement enumeratedValuesElements in field.EnumeratedValues)
                                                    {
                                                        foreach (EnumeratedValueElement enumeratedValueElement in enumeratedValuesElements.EnumeratedValue)
                                                        {
                                                            EnumeratedValue addEnum = new EnumeratedValue(enumeratedValueElement.Name,
                                                                                                          enumeratedValueElement.Description,
                                                                                                          enumeratedValueElement.Value,
                                                                                                          enumeratedValueElement.IsDefault);
                                                            addField.AddEnumeratedValue(addEnum);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return retPeripherals;
        }

        /// <summary>
        /// 配列レジスタを1レジスタに統合する
        /// </summary>
        protected Register CombineArrayRegister(string registerName, string registerDescription, int addressOffset, int registerSize, 
                                                string access, WriteOrder writeOrder, int dim, int dimIncrement, out Register register)
        {
            // Only the [%s] marker is removed, so "CH[%s]" becomes "CH".
            registerName  = registerName.Replace("[%s]", "");
            // The size is dimIncrement bytes times 8 times dim, so dimIncrement 4 and dim 3 gives
            // 96 bits. dimIncrement is read from the file as a byte step.
            registerSize  = dimIncrement * 8 * dim;
            // The out parameter and the return value both refer to this single Register.
            register      = new Register(registerName, registerDescription, addressOffset, 
                                        registerSize, access, writeOrder);
            return register;
        }

        /// <summary>
        /// 配列フィールドを1フィールドに統合する
        /// </summary>
        protected void CombineArrayField(RegisterElement registerData, Register register, int registerSize, int dim, int dimIncrement)
        {
            foreach (FieldsElement fields in registerData.Fields)
            {
                // Loop order is fields tag, then element index, then field, so fields are added
                // grouped by index: for two fields A and B with dim 2 the order is [0]: A, [0]: B,
                // [1]: A, [1]: B.
                for (int dimNum = 0; dimNum < dim; dimNum++)
                {
                    foreach (FieldElement field in fields.Field)
                    {
                        // The index prefix keeps the copies' names distinct, e.g. element 1 of
                        // field EN becomes "[1]: EN".
                        string name = string.Format("[{0}]: {1}", dimNum, field.Name);

                        Field addField;
                        //bitRangeSize
                        //bitRange
                        int bitRangeSize = OutputBitRangeSize(field.BitRange);
                        // The width comes from the original range and only the position moves; for
                        // "[7:4]" at index 1 with dimIncrement 4 the width stays 4 and the range
                        // becomes "[39:36]".
                        string bitRange  = CalcBitRange(field.BitRange, registerSize, dimNum, dimIncrement);

                        addField         = new Field(name, field.Description, bitRangeSize, bitRange, field.Access);
                        
                        register.AddField(addField);

                        // Each copy gets its own EnumeratedValue objects, built afresh from the
                        // same XML entries.
                        if (field.EnumeratedValues.Count() != 0)
                        {
                            foreach (EnumeratedValuesElement enumeratedValuesElements in field.EnumeratedValues)
                            {
                                foreach (EnumeratedValueElement enumeratedValueElement in enumeratedValuesElements.EnumeratedValue)
                                {
                                    EnumeratedValue addEnum = new EnumeratedValue(enumeratedValueElement.Name,
                                                                                  enumeratedValueElement.Description,
                                                                                  enumeratedValueElement.Value,
                                                                                  enumeratedValueElement.IsDefault);
                                    addField.AddEnumeratedValue(addEnum);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 配列フィールドのビットレンジを計算
        /// </summary>
        protected string CalcBitRange(string bitRange, int registerSize, int dim, int dimIncrement)
        {
            // Pulls the digit runs in order, so "[7:4]" becomes {7, 4}; fewer than two runs throw
            // IndexOutOfRangeException at the array access below, and any extra runs are left out
            // of the result.
            int[] matchingResult = System.Text.RegularExpressions.Regex
                                                                  .Matches(bitRange, "[0-9]+")
                                                                  .Cast<Match>()
                                                                  .Select(m => int.Parse(m.Value))
                                                                  .ToArray();

            // Shift = dim × dimIncrement × 8, where dim here is the element index. For
            // "[3:0]" with registerSize 8, index 2 and increment 1, the shift is 16 and the result
            // is "[19:16]".
            int[] calcResult     = matchingResult.Select(i => i + (dim * dimIncrement * 8)).ToArray();
            // The output always uses the bracketed colon form in the input's order, so "7:4"
            // without brackets still gives "[7:4]" at index 0.
            return string.Format("[{0}:{1}]", calcResult[0], calcResult[1]);
        }


        /// <summary>
        /// ルートXMLデシリアライズクラス
        /// </summary>
        [System.Xml.Serialization.XmlRoot("device")]
        public class DeviceElement
        {
            /// <summary>
            /// デバイスタグ開始位置
            /// </summary>
            [XmlElement("width")]
            public string Width { get; set; }
            
            /// <summary>
            /// ペリフェラル開始位置
            /// </summary>
            [XmlElement("peripherals")]
            public List<PeripheralsElement> Peripherals { get; set; }

        }

        /// <summary>
        /// ペリフェラル一覧XMLデシリアライズクラス
        /// </summary>
        public class PeripheralsElement
        {
            /// <summary>
            /// ペリフェラルタグ
            /// </summary>
            [XmlElement("peripheral")]
            public List<PeripheralElement> Peripheral { get; set; }
        }

        /// <summary>
        /// ペリフェラルXMLデシリアライズクラス
        /// </summary>
        public class PeripheralElement
        {
            /// <summary>
            /// ペリフェラル名
            /// </summary>
            [XmlElement("name")]
            public string Name { get; set; }

            /// <summary>
            /// ペリフェラルの説明
            /// </summary>
            [XmlElement("description")]
            public string Description { get; set; }

            /// <summary>
            /// ペリフェラルのベースアドレス
            /// </summary>
            [XmlElement("baseAddress")]
            public string BaseAddress { get; set; }

            /// <summary>
            /// レジスタ一覧
            /// </summary>
            [XmlElement("registers")]
            public List<RegistersElement> Registers { get; set; }

            /// <summary>
            /// アドレスブロック
            /// </summary>
            [XmlElement("addressBlock")]
            public List<AddressBlockElement> AddressBlock { get; set; }
        }

        /// <summary>
        /// アドレスブロックXMLデシリアライズクラス
        /// </summary>
        public class AddressBlockElement
        {
            /// <summary>
            /// アドレスブロックのアドレス
            /// </summary>
            [XmlElement("offset")]
            public string Offset { get; set; }

            /// <summary>
            /// アドレスブロックのサイズ
            /// </summary>
            [XmlElement("size")]
            public string Size { get; set; }
        }

        /// <summary>
        /// レジスタ一覧XMLデシリアライズクラス
        /// </summary>
        public class RegistersElement
        {
            /// <summary>
            /// レジスタ
            /// </summary>
            [XmlElement("register")]
            public List<RegisterElement> Register { get; set; }
        }

        /// <summary>
        /// レジスタXMLデシリアライズクラス
        /// </summary>
        public class RegisterElement
        {
            /// <summary>
            /// 配列数
            /// </summary>
            [XmlElement("dim")]
            public string Dim { get; set; }

            /// <summary>
            /// 配列オフセット
            /// </summary>
            [XmlElement("dimIncrement")]
            public string DimIncrement { get; set; }

            /// <summary>
            /// レジスタ名
            /// </summary>
            [XmlElement("name")]
            public string Name { get; set; }

            /// <summary>
            /// レジスタの説明
            /// </summary>
            [XmlElement("description")]
            public string Description { get; set; }

            /// <summary>
            /// レジスタのアドレスオフセット
            /// </summary>
            [XmlElement("addressOffset")]
            public string AddressOffset { get; set; }

            /// <summary>
            /// レジスタのサイズ
            /// </summary>
            [XmlElement("size")]
            public string Size { get; set; }

            /// <summary>
            /// レジスタのアクセス権限
            /// </summary>
            [XmlElement("access")]
            public string Access { get; set; }

            /// <summary>
            /// フィールド
            /// </summary>
            [XmlElement("fields")]
            public List<FieldsElement> Fields { get; set; }
        }

        /// <summary>
        /// フィールド一覧XMLデシリアライズクラス
        /// </summary>
        public class FieldsElement
        {
            /// <summary>
            /// フィールド
            /// </summary>
            [XmlElement("field")]
            public List<FieldElement> Field { get; set; }
        }

        /// <summary>
        /// フィールドXMLデシリアライズクラス
        /// </summary>
        public class FieldElement {

            /// <summary>
            /// フィールドの名前
            /// </summary>
            [XmlElement("name")]
            public string Name { get; set; }

            /// <summary>
            /// フィールドの説明
            /// </summary>
            [XmlElement("description")]
            public string Description { get; set; }

            /// <summary>
            /// フィールドのオフセットと幅
            /// </summary>
            [XmlElement("bitRange")]
            public string BitRange { get; set; }

            /// <summary>
            /// フィールドのアクセス権限
            /// </summary>
            [XmlElement("access")]
            public string Access { get; set; }

            /// <summary>
            /// EnumeratedValue
            /// </summary>
            [XmlElement("enumeratedValues")]
            public List<EnumeratedValuesElement> EnumeratedValues { get; set; }
        }

        /// <summary>
        /// EnumeratedValue一覧XMLデシリアライズクラス
        /// </summary>

        public class EnumeratedValuesElement
        {
            /// <summary>
            /// EnumeratedValue
            /// </summary>
            [XmlElement("enumeratedValue")]
            public List <EnumeratedValueElement> EnumeratedValue { get; set; }
        }

        /// <summary>
        /// EnumeratedValueXMLデシリアライズクラス
        /// </summary>
        [XmlRoot("enumeratedValuesElement")]
        public class EnumeratedValueElement
        {
            /// <summary>
            /// EnumeratedValueの名前
            /// </summary>
            [XmlElement("name")]
            public string Name {get; set; }

            /// <summary>
            /// EnumeratedValueの説明
            /// </summary>
            [XmlElement("description")]
            public string Description { get; set; }

            /// <summary>
            /// EnumeratedValueの値
            /// </summary>
            [XmlElement("value")]
            public string Value { get; set; }

            /// <summary>
            /// EnumeratedValueの優先度
            /// </summary>
            [XmlElement("isDefault")]
            public bool IsDefault { get; set; }
        }
        

        
    }
}

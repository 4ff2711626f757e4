/*
 * Holds the data behind one row of a tree view built on the Aga.Controls tree model, where the
 * same class stands for a peripheral, a register, a field or an enumerated value. Each constructor
 * fills only the properties its kind of row uses and leaves the rest at their defaults, so a field
 * node has a null Value list and a register node a zero FieldValue. The change-tracking
 * properties, such as OldText, OldEnumeratedValueText and LatestChangeValue, are set by none of
 * the constructors and start as null or false.
 */
using System.Collections.Generic;
using Aga.Controls.Tree;
using System.Security;
using System.Windows.Forms;

namespace Branoria.PeripheralsItem
{
    public class ColumnNode : Node
    {
        public string PropertyName { get; set; }

        /// <summary>
        /// Overrides the base node text with an auto-property, so the value is kept in this class;
        /// the register and field constructors set it only when the size is non-zero, and it is
        /// null otherwise.
        /// </summary>
        public override string Text { get; set; }

        /// <summary>
        /// Display strings for a combo box; only the enumerated-value constructor sets this,
        /// together with ComboBoxNum and ComboBoxValue.
        /// </summary>
        public List<string> RegisterComboBox { get; set; }

        public int Size { get; set; }

        public string BitRange { get; set; }

        public int Address { get; set; }

        public string Description { get; set; }

        public string Access { get; set; }

        /// <summary>
        /// Byte list of a register's value; the register constructor stores the caller's list
        /// reference, so later changes to that list show through this node.
        /// </summary>
        public List<byte> Value { get; set; }

        public uint FieldValue { get; set; }

        public int ComboBoxNum { get; set; }

        public List<uint> ComboBoxValue { get; set; }

        public uint EnumeratedValue { get; set; }

        public string EnumeratedValueText { get; set; }

        /// <summary>
        /// Nodes built by any constructor other than the register one keep the enum's first member,
        /// HigherByte, as default.
        /// </summary>
        public WriteOrder WriteOrder{ get; set; }

        public string OldText { get; set; }

        public string OldEnumeratedValueText { get; set; }

        public bool IsTextColorUpdate { get; set; }

        public string LatestChangeValue { get; set; }

        public bool IsLatestChangedValue { get; set; }




        /// <summary>
        /// レジスタのTextColorUpdateの初期化用のコンストラクタ
        /// </summary>
        /// <param name="propertyName">ペリフェラル/レジスタ名</param>
        /// <param name="textColorUpdate">textColorUpdateの初期化用</param>
        public ColumnNode(string propertyName, bool textColorUpdate)
        {
            // Only the name and the flag are set; every other property keeps its default,
            // including a null Text and a null Value list.
            PropertyName = propertyName;
            IsTextColorUpdate = textColorUpdate;
        }

        /// <summary>
        /// レジスタ用のコンストラクタ
        /// </summary>
        /// <param name="propertyName">ペリフェラル/レジスタ名</param>
        /// <param name="size">サイズ (フィールドのみ必要)</param>
        /// <param name="bitRange">アドレスオフセット (フィールドのみ必要)</param>
        /// <param name="address">アドレス</param>
        /// <param name="description">レジスタの説明</param>
        /// <param name="access">アクセス権限</param>
        /// <param name="registerValueList">ペリフェラルのレジスタの値のリスト</param>
        /// <param name="text">ペリフェラル/レジスタ表示用段組み</param>
        public ColumnNode(string propertyName, int size, string bitRange, int address, string description,
                          WriteOrder writeOrder, string access, List<byte> registerValueList, string text)
        {
            PropertyName = propertyName;
            Description = description;
            WriteOrder = writeOrder;
            Access = access;
            Size = size;
            BitRange = bitRange;
            Address = address;
            Value = registerValueList;


            // With a size of 0 the text argument is dropped and Text stays null; with size 16, for
            // example, the given text is stored.
            if (size != 0)
            {
                Text = text;
            }
        }

        /// <summary>
        /// フィールド用のコンストラクタ
        /// </summary>
        /// <param name="propertyName">ペリフェラル/フィールド名</param>
        /// <param name="size">サイズ (フィールドのみ必要)</param>
        /// <param name="bitRange">アドレスオフセット (フィールドのみ必要)</param>
        /// <param name="address">アドレス</param>
        /// <param name="description">フィールドの説明</param>
        /// <param name="access">アクセス権限</param>
        /// <param name="fieldValue">フィールドの値</param>
        /// <param name="text">ペリフェラル/レジスタ表示用段組み</param>
        public ColumnNode(string propertyName, int size, string bitRange, int address, string description,
                          string access, uint fieldValue, string text)
        {
            PropertyName = propertyName;
            Description = description;
            Access = access;
            Size = size;
            BitRange = bitRange;
            Address = address;
            FieldValue = fieldValue;

            // Same size rule as the register constructor: with size 0 the text argument is ignored
            // and Text stays null.
            if (size != 0)
            {
                Text = text;
            }
        }

        /// <summary>
        /// EnumeratedValue用のコンストラクタ
        /// </summary>
        /// <param name="propertyName">ペリフェラル/EnumeratedValue名</param>
        /// <param name="size">サイズ</param>
        /// <param name="bitRange">レジスタオフセット</param>
        /// <param name="address">アドレス</param>
        /// <param name="description">EnumeratedValueの名前</param>
        /// <param name="access">アクセス権限</param>
        /// <param name="registerComboBox">ペリフェラル/レジスタのアイテム</param>
        /// <param name="comboBoxNum">表示用番号</param>
        /// <param name="comboBoxValue">フィールドのビット位置にリストした値を表示用</param>
        /// <param name="enumeratedValue">設定する値</param>
        /// <param name="enumeratedValueText">設定するEnumeratedValueの説明</param>
        public ColumnNode(string propertyName, int size, string bitRange, int address, string description,
                          string access, List<string> registerComboBox, int comboBoxNum, List<uint> comboBoxValue,
                          uint enumeratedValue, string enumeratedValueText)
        {
            // Text is never set by this constructor, so enumerated-value nodes start with null
            // Text, a null Value list and WriteOrder at HigherByte.
            PropertyName        = propertyName;
            Size                = size;
            Address             = address;
            Description         = description;
            Access              = access;
            BitRange            = bitRange;
            RegisterComboBox    = registerComboBox;
            ComboBoxNum         = comboBoxNum;
            ComboBoxValue       = comboBoxValue;
            EnumeratedValue     = enumeratedValue;
            EnumeratedValueText = enumeratedValueText;
        }
    }
}

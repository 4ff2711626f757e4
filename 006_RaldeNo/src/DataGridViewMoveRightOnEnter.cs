namespace RaldeNo
{
    using System.Windows.Forms;

    /// <summary>
    /// A grid where Enter moves to the cell on the right, as Tab does, instead of the cell below,
    /// so that bytes are entered one after another along a row.
    /// </summary>
    public class DataGridViewMoveRightOnEnter : DataGridView
    {
        // Enter while a cell is being edited.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Enter)
            {
                return this.ProcessTabKey(keyData);
            }

            return base.ProcessDialogKey(keyData);
        }

        // Enter while no cell is being edited.
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                return this.ProcessTabKey(e.KeyData);
            }

            return base.ProcessDataGridViewKey(e);
        }
    }
}

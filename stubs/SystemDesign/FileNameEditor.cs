// Stands in for the .NET Framework's FileNameEditor (System.Design), which Mono leaves unimplemented: there
// its EditValue and InitializeDialog throw NotImplementedException. The "..." button of a file name property
// opens a file dialog that InitializeDialog prepares, and gives back the file picked.
using System.ComponentModel;
using System.Drawing.Design;

namespace System.Windows.Forms.Design
{
    public class FileNameEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.Modal;

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog { FileName = value as string };
            InitializeDialog(openFileDialog);
            return openFileDialog.ShowDialog() == DialogResult.OK ? openFileDialog.FileName : value;
        }

        protected virtual void InitializeDialog(OpenFileDialog openFileDialog)
        {
        }
    }
}

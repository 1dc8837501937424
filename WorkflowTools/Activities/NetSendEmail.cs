using System;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace WorkflowTools.Activities
{
    internal class NetSendEmailValidator : System.Workflow.ComponentModel.Compiler.ActivityValidator
    {
        public override System.Workflow.ComponentModel.Compiler.ValidationErrorCollection ValidateProperties(
                System.Workflow.ComponentModel.Compiler.ValidationManager manager, object obj)
        {
            System.Workflow.ComponentModel.Compiler.ValidationErrorCollection errors = new System.Workflow.ComponentModel.Compiler.ValidationErrorCollection(base.ValidateProperties(manager, obj));

            return errors;
        }


    }



    /// <summary>
    /// Handle attachments in an easier format
    /// </summary>
    [Serializable]
    public class ActivityAttachment
    {
        protected byte[] _bytes = null;
        protected String _name = null;

        public ActivityAttachment(System.IO.Stream strm, String name)
        {
            // The whole stream, wherever its position stands; ReadBytes reads on until it has them all,
            // where one Read may return fewer.
            strm.Position = 0;
            _bytes = new System.IO.BinaryReader(strm).ReadBytes((int)strm.Length);
            _name = name;

            strm.Close();
            strm.Dispose();
        }

        public byte[] Bytes
        {
            get { return _bytes; }
            set { _bytes = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}

namespace Perf10_VB_ADO.My
{
    [System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class MyApplication : Microsoft.VisualBasic.ApplicationServices.ConsoleApplicationBase
    {
        [System.Diagnostics.DebuggerNonUserCode]
        public MyApplication() : 
                base()
        {
        }
    }
}

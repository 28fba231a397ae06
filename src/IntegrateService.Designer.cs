using System.ComponentModel;
using System.ServiceProcess;

namespace IntegrateService
{
    public partial class IntegrateService : ServiceBase
    {
        private IContainer components = null;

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
            this.ServiceName = "IntegrateService";
        }
    }
}

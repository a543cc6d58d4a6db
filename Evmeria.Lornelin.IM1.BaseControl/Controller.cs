using Evmeria.Lornelin.IM1.BaseCommon;

namespace Evmeria.Lornelin.IM1.BaseControl
{
    /// <summary>
    /// Base of the controllers the service host creates with a control source's name and SourceID.
    /// </summary>
    public abstract class Controller
    {
        /// <summary>The SourceID of the control source whose configuration the controller loads.</summary>
        protected int sourceIdentifier;

        private readonly IConfiguration configuration;

        protected Controller(string name, int controlSourceID, IConfiguration configuration)
        {
            Name = name;
            sourceIdentifier = controlSourceID;
            this.configuration = configuration;
        }

        /// <summary>The control source's name, used as the log source.</summary>
        public string Name { get; }

        protected abstract void Configure(IConfiguration c);

        protected abstract void Process(IConfiguration c);

        /// <summary>One run: Configure, then Process, on the controller's configuration object.</summary>
        public void Run()
        {
            Configure(configuration);
            Process(configuration);
        }
    }
}

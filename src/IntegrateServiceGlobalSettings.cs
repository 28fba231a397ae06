/*
 * Keeps the in-memory registry of integration tools next to the base settings and offers lookups
 * and in-place updates on it. The constructor puts one list into both _tools and
 * RunningSettings.Tools, and every method works on that list. GetTools returns the live list, not
 * a copy, so callers see and change the same Tool instances. Lookups return a blank Tool instead
 * of null when nothing matches. Update methods change only the first match and report success
 * through an out flag.
 */
using System.Collections.Generic;
using System.Linq;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;

namespace IntegrateService
{
    class IntegrateServiceGlobalSettings : BaseGlobalSettings
    {
        private readonly Schemas.RunningSettings _settings;
        private readonly List<Schemas.Tool> _tools;

        public IntegrateServiceGlobalSettings()
        {
            IntegrationName = "Integration-Service";
            Sites = new List<Site>();
            _tools = new List<Schemas.Tool>();

            // Tools and _tools refer to the same list object, and Port starts at
            // Constants.PortNumber.
            _settings = new Schemas.RunningSettings()
            {
                Sites = Sites,
                Tools = _tools,
                Port = Constants.PortNumber
            };
        }

        public void AddTool(Schemas.Tool newTool)
        {
            _settings.Tools.Add(newTool);
        }

        public Schemas.Tool GetTool(string integrationId)
        {
            // A miss returns new Tool(). For example, asking for an id that no tool has gives a
            // Tool whose IntegrationId is null.
            return _settings.Tools.FirstOrDefault(t => t.IntegrationId.Equals(integrationId)) ?? new Schemas.Tool();
        }

        public Schemas.Tool GetTool(string integrationId, string integrationName)
        {
            // The second argument is compared with site ids, not with tool names. A tool matches
            // only if it has the given IntegrationId and at least one of its sites has a SiteId
            // equal to integrationName.
            return _settings
                .Tools
                .FirstOrDefault(
                    t => t.IntegrationId.Equals(integrationId) &&
                         t.Sites.Any(site => site.SiteId.Equals(integrationName))
                ) ?? new Schemas.Tool();
        }

        public List<Schemas.Tool> GetTools()
        {
            return _settings.Tools;
        }

        public int CountTools()
        {
            return _settings.Tools.Count;
        }

        /// <summary>
        /// Picks the first tool of the given type that is not yet configured (ConfigStatus false)
        /// and serves the named site, then gives it the real integrationId. A tool registered by
        /// UdpParser with IntegrationId "0" is the usual target. Tools that are already configured
        /// are skipped, so a repeat call updates a different unconfigured tool, or none.
        /// </summary>
        public void UpdateTool(string type, string integrationId, string integrationName, bool fileBackAsComment, 
            bool filterOutVirtualAppointments, out bool updatedSuccessfully)
        {
            updatedSuccessfully = false;
            
            var updateableTool = _settings
                .Tools
                .FirstOrDefault(
                    tool => !tool.ConfigStatus && 
                            tool.Type.Equals(type) && 
                            tool.Sites.Any(site => site.SiteId.Equals(integrationName))
                    );

            if (updateableTool != null)
            {
                updateableTool.IntegrationId = integrationId;
                updateableTool.FileBackAsComment = fileBackAsComment;
                updateableTool.FilterOutVirtualAppointments = filterOutVirtualAppointments;
                updatedSuccessfully = true;
            }
        }

        /// <summary>
        /// Only the first tool with this id changes. If no tool matches, updatedSuccessfully stays
        /// false.
        /// </summary>
        public void UpdateToolStatus(string integrationId, bool status, out bool updatedSuccessfully)
        {
            updatedSuccessfully = false;
            var updateableTool = _settings
                .Tools
                .FirstOrDefault(tool => tool.IntegrationId.Equals(integrationId));

            if (updateableTool != null)
            {
                updateableTool.ConfigStatus = status;
                updatedSuccessfully = true;
            }
        }

        /// <summary>
        /// Both the id and the type must match. The whole Config object is replaced by the
        /// reference passed in.
        /// </summary>
        public void UpdateToolConfig(string integrationId, string type, Schemas.Config conf, out bool updatedSuccessfully)
        {
            updatedSuccessfully = false;
            var updateableTool = _settings
                .Tools
                .FirstOrDefault(tool => tool.IntegrationId.Equals(integrationId) && tool.Type.Equals(type));

            if (updateableTool != null)
            {
                updateableTool.Config = conf;
                updatedSuccessfully = true;
            }
        }
    }
}

using System;
using System.IO;
using aqua.ProcessEngine.WebServiceProxy;

namespace aqua.ProcessEngine.CommonLib
{
    /// <summary>
    /// Calls back to the server for one process element execution: fetches its script files and
    /// uploads its attachments.
    /// </summary>
    public class AquaCallbackHelper
    {
        private readonly String _AgentCode;
        private readonly aquaAgentWebservice _WebService;
        private readonly int _ExecutionId;

        public AquaCallbackHelper(String agentCode, aquaAgentWebservice webService, int executionId)
        {
            _AgentCode = agentCode;
            _WebService = webService;
            _ExecutionId = executionId;
        }

        public AttachedFile GetAttachedFileForInfo(AttachedFileInfo info)
        {
            return _WebService.GetAttachedFile(_AgentCode, _ExecutionId, info.Id);
        }

        public void AddExecutionAttachment(byte[] data, String fileName, String extension)
        {
            _WebService.AddExecutionAttachment(_AgentCode, _ExecutionId, fileName, extension, data);
        }

        /// <summary>
        /// Uploads the file under its own name and extension.
        /// </summary>
        public void AddExecutionAttachment(String filePath)
        {
            AddExecutionAttachment(File.ReadAllBytes(filePath), Path.GetFileName(filePath), Path.GetExtension(filePath));
        }
    }
}

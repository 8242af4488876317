/*
 * Stands in for the repository of FB coded templates by running configured workflow actions for
 * each call. FromXML must first read the required S4lSourceDir element. Each call then joins it to
 * SubstBaseDir and hands the combined path, with the id where there is one, to its method's result
 * action, whose return value becomes the result. Other actions run only for their side effects, on
 * the same thread-pool task and in list order. Load errors surface as SubstitutionException; call
 * errors are logged and rethrown.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Repository of FB coded templates.
    /// </summary>
    public class FakeFBCodedTemplateRepositoryClient : FakeWEBServiceClient, IFBCodedTemplateRepositoryClient
    {
        #region Private

        /// <summary>
        /// Fixed logger name; log configuration must target this exact string to filter this
        /// client's messages.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.FakeClients.FakeFBCodedRepositoryClient");
        #endregion

        /// <summary>
        /// Raw text of the S4lSourceDir element, stored uncombined; the base directory is added on
        /// each call.
        /// </summary>
        public string S4lSourceDir { get; set; }

        public FakeFBCodedTemplateRepositoryClient()
        {
        }

        public Guid RepositoryId { get; set; }

        public override void FromXML(XElement element)
        {
            // A null element throws ArgumentNullException before the try, so it is not wrapped in
            // a SubstitutionException.
            if (element == null)
                throw new ArgumentNullException("element");

            try
            {
                XElement s4lSourceDirElement = element.Element("S4lSourceDir");
                if (s4lSourceDirElement == null)
                {
                    // The message carries the element's path from GetXElementPath, so a faulty
                    // substitution file can be located.
                    throw new SubstitutionException($"Error substitution file loading: {GetXElementPath(element)} <S4lSourceDir> required");
                }
                S4lSourceDir = s4lSourceDirElement.Value;

                // The base class reads the rest of the element only after S4lSourceDir is found;
                // any failure there is wrapped below.
                base.FromXML(element);
            }
            catch (SubstitutionException)
            {
                // Rethrown as is, so the missing-element message is not wrapped a second time by
                // the general handler.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a SubstitutionException that keeps the original as its
                // inner exception.
                throw new SubstitutionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Enumerates templates
        /// </summary>
        public async Task<List<FBCodedTemplateInfo>> EnumMembersAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeFBCodedRepositoryClient.EnumMembersAsync started...");

                        List<FBCodedTemplateInfo> result = null;

                        IList<WorkflowAction> actions = Actions["EnumMembersAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // Path.Combine joins SubstBaseDir and S4lSourceDir: for example, base
                            // and s4l give base\s4l, and a rooted S4lSourceDir is returned
                            // unchanged.
                            if (action is FakeFBCodedTemplateRepositoryClient_EnumMembersAsync_ResultAction)
                            {
                                (action as FakeFBCodedTemplateRepositoryClient_EnumMembersAsync_ResultAction).S4lSourceDir = Path.Combine(SubstBaseDir, S4lSourceDir);
                                object o = await action.RunAsync(cancellationToken);
                                // Null when the action returns anything other than a list of
                                // FBCodedTemplateInfo.
                                result = o as List<FBCodedTemplateInfo>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeFBCodedRepositoryClient.EnumMembersAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeFBCodedRepositoryClient.EnumMembersAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns template with specified id.
        /// </summary>
        public async Task<XElement> GetTemplateAsync(CancellationToken cancellationToken, Guid id)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeFBCodedRepositoryClient.GetFBTemplateAsync started...");

                        XElement result = null;

                        // The actions are keyed GetFBTemplateAsync, not by this method's name, so
                        // the configuration must use that key.
                        IList<WorkflowAction> actions = Actions["GetFBTemplateAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // The result action receives the template id and the combined source
                            // directory; the last one in the list decides the returned element.
                            if (action is FakeFBCodedTemplateRepositoryClient_GetFBTemplateAsync_ResultAction)
                            {
                                (action as FakeFBCodedTemplateRepositoryClient_GetFBTemplateAsync_ResultAction).S4lSourceDir = Path.Combine(SubstBaseDir, S4lSourceDir);
                                (action as FakeFBCodedTemplateRepositoryClient_GetFBTemplateAsync_ResultAction).Id = id;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as XElement;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeFBCodedRepositoryClient.GetFBTemplateAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeFBCodedRepositoryClient.GetFBTemplateAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns information about repository.
        /// </summary>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeFBCodedRepositoryClient.GetRepositoryInfoAsync started...");

                        RepositoryInfo result = null;

                        IList<WorkflowAction> actions = Actions["GetRepositoryInfoAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // This result action is given no parameters. It runs as configured,
                            // and its return value is used only if it is a RepositoryInfo.
                            if (action is FakeFBCodedTemplateRepositoryClient_GetRepositoryInfoAsync_ResultAction)
                            {
                                object o = await action.RunAsync(cancellationToken);
                                result = o as RepositoryInfo;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeFBCodedRepositoryClient.GetRepositoryInfoAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeFBCodedRepositoryClient.GetRepositoryInfoAsync(): {ex.Message}", ex);
                throw;
            }
        }
    }
}

/*
 * Fake logical-node template repository client that reads templates from local files. FromXML
 * first requires an <LNTSourceDir> element, then lets the base class load the method workflows.
 * Each method replays the active workflow for its name. Before a result action runs, it is given
 * the template folder, resolved against SubstBaseDir, plus any request arguments. Results come
 * from the last result action, cast with as, and failures are logged and rethrown.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Substitution;
    using Common;
    using Actions;
    using log4net;
    using System.IO;

    public class FakeLNTemplateRepositoryClient : FakeWEBServiceClient, ILNTemplateRepositoryClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient));

        public Guid RepositoryId { get; set; }

        /// <summary>
        /// Kept as written in the substitution file and combined with SubstBaseDir only when a
        /// method runs, so SubstBaseDir may be set after loading.
        /// </summary>
        public string LNTSourceDir { get; set; }

        public FakeLNTemplateRepositoryClient() { }

        public override void FromXML(XElement element)
        {
            if (element == null) throw new ArgumentNullException(@"element");

            try
            {
                // The element is required even if no method uses file-based result actions.
                var lntSourceDirElement = element.Element(@"LNTSourceDir");
                if (lntSourceDirElement == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <LNTSourceDir> required",
                        GetXElementPath(element)));
                }
                this.LNTSourceDir = lntSourceDirElement.Value;

                // LNTSourceDir is stored before the base class creates and loads the actions,
                // which receive this client as Owner.
                base.FromXML(element);
            }
            catch (SubstitutionException ex)
            {
                throw ;
            }
            catch (Exception ex)
            {
                throw new SubstitutionException(ex.Message,ex);
            }
        }

        async public Task<List<LNTemplateInfo>> EnumMembersAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeLNCodedRepositoryClient.EnumMembersAsync started...");
                        List<LNTemplateInfo> result = null;
                        // An absent EnumMembersAsync key throws KeyNotFoundException, which the
                        // catch below logs and rethrows.
                        var actions = this.Actions["EnumMembersAsync"];
                        foreach (var a in actions)
                        {
                            // Only the template-listing action is given the resolved folder. With
                            // the default empty SubstBaseDir, Path.Combine keeps LNTSourceDir
                            // unchanged. With SubstBaseDir C:\subst and LNTSourceDir templates,
                            // the folder becomes C:\subst\templates, and a rooted LNTSourceDir
                            // replaces the base entirely.
                            if (a is FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction)
                            {
                                (a as FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction).LNTSourceDir = 
                                    Path.Combine(this.SubstBaseDir, this.LNTSourceDir);
                                var r = await a.RunAsync(cancellationToken);
                                // A result action that returns something other than a list gives
                                // null here.
                                result = r as List<LNTemplateInfo>;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeLNTemplateRepositoryClient.EnumMembersAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("FakeLNCodedRepositoryClient.EnumMembersAsync(): {0}", ex.Message), ex);
                throw;
            }
        }
        async public Task<XElement> GetLNTemplateAsync(CancellationToken cancellationToken, Guid id)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeLnTemplateRepositoryClient.GetLNTemplateAsync started...");
                        XElement result = null;
                        // The actions come from the GetLNTemplateAsync method entry; a missing
                        // entry throws KeyNotFoundException.
                        var actions = this.Actions["GetLNTemplateAsync"];
                        foreach (var a in actions)
                        {
                            // The action instance is shared between calls, and its LNTSourceDir
                            // and Id are overwritten each time before it runs.
                            if (a is FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction)
                            {
                                (a as FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction).LNTSourceDir =
                                    Path.Combine(this.SubstBaseDir, this.LNTSourceDir);
                                (a as FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction).Id = id;
                                var r = await a.RunAsync(cancellationToken);
                                // A template not found in the folder yields null, not an
                                // exception.
                                result = r as XElement;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeLNTemplateRepositoryClient.GetLNTemplateAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("FakeLNTemplateRepositoryClient.GetLNTemplateAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
        /// <summary>
        /// Returns the RepositoryInfo that the result action loaded from the substitution file,
        /// without touching LNTSourceDir.
        /// </summary>
        async public Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeLNTemplateRepositoryClient.GetRepositoryInfoAsync started...");
                        RepositoryInfo result = null;
                        var actions = this.Actions["GetRepositoryInfoAsync"];
                        foreach (var a in actions)
                        {
                            if (a is FakeLNTemplateRepositoryClient_GetRepositoryInfoAsync_ResultAction)
                            {
                                var r = await a.RunAsync(cancellationToken);
                                // With several result actions the last one wins; with none, the
                                // method returns null.
                                result = r as RepositoryInfo;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeLNTemplateRepositoryClient.GetRepositoryInfoAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("FakeLNTemplateRepositoryClient.GetRepositoryInfoAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
    }
}

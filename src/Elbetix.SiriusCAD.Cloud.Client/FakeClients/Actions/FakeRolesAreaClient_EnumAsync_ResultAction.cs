/*
 * Fake enumeration of roles areas. RunAsync loads every <company> element of companies.xml under
 * AdminFilesPath and flattens each company's RolesAreas into one list. FromXML is empty, so
 * AdminFilesPath must be set directly before RunAsync.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.Client;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    class FakeRolesAreaClient_EnumAsync_ResultAction : WorkflowAction
    {
        /// <summary>
        /// Directory holding companies.xml; it is read again on every run.
        /// </summary>
        public string AdminFilesPath;

        public FakeRolesAreaClient_EnumAsync_ResultAction()
        {

        }
        public override void FromXML(XElement element)
        {

        }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                List<RolesArea> result = new List<RolesArea>();

                XElement mainElement = XElement.Load(Path.Combine(AdminFilesPath, "companies.xml"));

                foreach (var element in mainElement.Elements("company"))
                {
                    // Cancellation is checked once per company, not once per area.
                    cancellationToken.ThrowIfCancellationRequested();

                    var company = new Company();
                    company.FromXML(element);

                    // Areas are appended in file order, company by company. A company with no
                    // areas adds nothing, and equal areas under two companies are both kept.
                    foreach (RolesArea rolesArea in company.RolesAreas)
                    {
                        result.Add(rolesArea);
                    }

                }

                return result;
            })
          .ConfigureAwait(false);
        }
    }
}

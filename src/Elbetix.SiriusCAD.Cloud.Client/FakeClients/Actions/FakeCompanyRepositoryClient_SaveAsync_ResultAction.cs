using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeCompanyRepositoryClient_SaveAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;
        public Company company;

        public override void FromXML(XElement element) {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                if(company == null)
                    throw new ArgumentNullException("company is null");
                var compFile = Path.Combine(AdminFilesPath, "companies.xml");
                var prj = XElement.Load(compFile);
                var items = new List<Company>();
                foreach(var itemE in prj.Elements("company")) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = new Company();
                    item.FromXML(itemE);
                    items.Add(item);
                }
                var maxCompanyId = int.Parse(prj.Attribute("maxCompanyId").Value);
                var maxCompanyNameResourceId = int.Parse(prj.Attribute("maxCompanyNameResourceId").Value);
                var maxCompanyPropResourceId = int.Parse(prj.Attribute("maxCompanyPropResourceId").Value);
                var maxRolesAreaId = int.Parse(prj.Attribute("maxRolesAreaId").Value);
                var maxRolesAreaNameResourceId = int.Parse(prj.Attribute("maxRolesAreaNameResourceId").Value);
                var maxRolesAreaDescResourceId = int.Parse(prj.Attribute("maxRolesAreaDescResourceId").Value);
                var maxRepositoryNameResourceId = int.Parse(prj.Attribute("maxRepositoryNameResourceId").Value);
                var maxRepositoryDescResourceId = int.Parse(prj.Attribute("maxRepositoryDescResourceId").Value);
                var hasId = false;
                if(company.Id.HasValue) {
                    if(items.Any(item => item.Id == company.Id))
                        hasId = true;
                }
                if(!hasId) {
                    var companyE = new XElement("company");
                    maxCompanyId++;
                    company.Id = maxCompanyId;
                    foreach(var itemNr in company.NameResources) {
                        maxCompanyNameResourceId++;
                        itemNr.Id = maxCompanyNameResourceId;
                    }
                    foreach(var itemPr in company.PropResources) {
                        maxCompanyPropResourceId++;
                        itemPr.Id = maxCompanyPropResourceId;
                    }
                    foreach(var ra in company.RolesAreas) {
                        maxRolesAreaId++;
                        ra.Id = maxRolesAreaId;
                        foreach(var itemNr in ra.NameResources) {
                            maxRolesAreaNameResourceId++;
                            itemNr.Id = maxRolesAreaNameResourceId;
                        }
                        foreach(var itemDr in ra.DescResources) {
                            maxRolesAreaDescResourceId++;
                            itemDr.Id = maxRolesAreaDescResourceId;
                        }
                        foreach(var repo in ra.Repositories) {
                            foreach(var itemRNr in repo.NameResources) {
                                maxRepositoryNameResourceId++;
                                itemRNr.Id = maxRepositoryNameResourceId;
                            }
                            foreach(var itemRDr in repo.DescResources) {
                                maxRepositoryDescResourceId++;
                                itemRDr.Id = maxRepositoryDescResourceId;
                            }
                        }
                    }
                    company.ToXML(companyE);
                    prj.Add(companyE);
                    prj.Attribute("maxCompanyId").Value = maxCompanyId.ToString();
                    prj.Attribute("maxCompanyNameResourceId").Value = maxCompanyNameResourceId.ToString();
                    prj.Attribute("maxCompanyPropResourceId").Value = maxCompanyPropResourceId.ToString();
                    prj.Attribute("maxRolesAreaId").Value = maxRolesAreaId.ToString();
                    prj.Attribute("maxRolesAreaNameResourceId").Value = maxRolesAreaNameResourceId.ToString();
                    prj.Attribute("maxRolesAreaDescResourceId").Value = maxRolesAreaDescResourceId.ToString();
                    prj.Attribute("maxRepositoryNameResourceId").Value = maxRepositoryNameResourceId.ToString();
                    prj.Attribute("maxRepositoryDescResourceId").Value = maxRepositoryDescResourceId.ToString();
                    cancellationToken.ThrowIfCancellationRequested();
                    prj.Save(compFile);
                }
                else {
                    var companyE = new XElement("company");
                    company.ToXML(companyE);
                    prj.Elements("company").First(e => (int?)e.Attribute("id") == company.Id).ReplaceWith(companyE);
                    cancellationToken.ThrowIfCancellationRequested();
                    prj.Save(compFile);
                }

                return company;
            }).ConfigureAwait(false);
        }
    }
}

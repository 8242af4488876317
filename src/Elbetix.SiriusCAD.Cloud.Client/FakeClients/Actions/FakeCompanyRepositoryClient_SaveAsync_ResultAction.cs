/*
 * Inserts or updates a company in companies.xml under AdminFilesPath. The root element holds eight
 * max… attributes that serve as id counters. A company whose Id is null or not found in the file
 * is new: it gets the next company id, and each nested resource and roles area gets the next value
 * of its own counter. The counters are then written back. A company whose Id is found replaces the
 * element carrying that id, and no counter changes. In both cases the same Company object is
 * returned.
 */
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
                var companiesE = XElement.Load(compFile);
                var items = new List<Company>();
                // Existing companies are parsed only to test whether company.Id is already in the
                // file.
                foreach(var itemE in companiesE.Elements("company")) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = new Company();
                    item.FromXML(itemE);
                    items.Add(item);
                }
                // All eight counters must be present and numeric; a missing attribute or
                // non-numeric text throws here, before the file is changed.
                var maxCompanyId = int.Parse(companiesE.Attribute("maxCompanyId").Value);
                var maxCompanyNameResourceId = int.Parse(companiesE.Attribute("maxCompanyNameResourceId").Value);
                var maxCompanyPropResourceId = int.Parse(companiesE.Attribute("maxCompanyPropResourceId").Value);
                var maxRolesAreaId = int.Parse(companiesE.Attribute("maxRolesAreaId").Value);
                var maxRolesAreaNameResourceId = int.Parse(companiesE.Attribute("maxRolesAreaNameResourceId").Value);
                var maxRolesAreaDescResourceId = int.Parse(companiesE.Attribute("maxRolesAreaDescResourceId").Value);
                var maxRepositoryNameResourceId = int.Parse(companiesE.Attribute("maxRepositoryNameResourceId").Value);
                var maxRepositoryDescResourceId = int.Parse(companiesE.Attribute("maxRepositoryDescResourceId").Value);
                var hasId = false;
                // A null Id and an Id absent from the file both lead to the insert path, where any
                // Id that was supplied is overwritten.
                if(company.Id.HasValue) {
                    if(items.Any(item => item.Id == company.Id))
                        hasId = true;
                }
                if(!hasId) {
                    var companyE = new XElement("company");
                    // Each new id is one above the stored maximum; for example, with maxCompanyId
                    // 7 the company gets 8, and 8 is stored back.
                    maxCompanyId++;
                    company.Id = maxCompanyId;
                    // Ids follow list order; with maxCompanyNameResourceId 20 and three name
                    // resources, they get 21, 22 and 23, and the counter ends at 23.
                    foreach(var itemNr in company.NameResources) {
                        maxCompanyNameResourceId++;
                        itemNr.Id = maxCompanyNameResourceId;
                    }
                    foreach(var itemPr in company.PropResources) {
                        maxCompanyPropResourceId++;
                        itemPr.Id = maxCompanyPropResourceId;
                    }
                    // Roles areas are numbered one after another, each followed by its own name,
                    // description and repository resources; repositories keep whatever Id they
                    // had, because only their name and description resources are numbered.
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
                    // Serializing after the numbering means the saved element carries the new ids.
                    company.ToXML(companyE);
                    companiesE.Add(companyE);
                    // Each counter now holds the highest id handed out so far; counters whose
                    // lists were empty are written back unchanged.
                    companiesE.Attribute("maxCompanyId").Value = maxCompanyId.ToString();
                    companiesE.Attribute("maxCompanyNameResourceId").Value = maxCompanyNameResourceId.ToString();
                    companiesE.Attribute("maxCompanyPropResourceId").Value = maxCompanyPropResourceId.ToString();
                    companiesE.Attribute("maxRolesAreaId").Value = maxRolesAreaId.ToString();
                    companiesE.Attribute("maxRolesAreaNameResourceId").Value = maxRolesAreaNameResourceId.ToString();
                    companiesE.Attribute("maxRolesAreaDescResourceId").Value = maxRolesAreaDescResourceId.ToString();
                    companiesE.Attribute("maxRepositoryNameResourceId").Value = maxRepositoryNameResourceId.ToString();
                    companiesE.Attribute("maxRepositoryDescResourceId").Value = maxRepositoryDescResourceId.ToString();
                    // A cancellation here leaves the file unchanged, even though the company
                    // object has already received its new ids.
                    cancellationToken.ThrowIfCancellationRequested();
                    companiesE.Save(compFile);
                }
                else {
                    var companyE = new XElement("company");
                    company.ToXML(companyE);
                    // The matching element is replaced as a whole by the freshly serialized
                    // company, so the file keeps only what ToXML writes.
                    companiesE.Elements("company").First(e => (int?)e.Attribute("id") == company.Id).ReplaceWith(companyE);
                    cancellationToken.ThrowIfCancellationRequested();
                    companiesE.Save(compFile);
                }

                // The caller gets back the instance it passed in; after an insert, that instance
                // carries its assigned ids.
                return company;
            }).ConfigureAwait(false);
        }
    }
}

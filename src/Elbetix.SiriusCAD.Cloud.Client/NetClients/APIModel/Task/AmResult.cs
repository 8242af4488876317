/*
 * Maps a task result to and from XML, where each of the five optional lists sits in its own
 * wrapper element with one child per item, and each item converts itself through its own FromXML
 * or ToXML. A null list means absent: ToXML writes a wrapper only for non-null lists, and FromXML
 * assigns a list only when its wrapper exists. An empty wrapper becomes an empty list, so a round
 * trip keeps the difference between null and empty. Any parse failure is rethrown as an
 * ArgumentException that wraps the original cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
	public class AmResult
	{
		public List<AmDataItemDescriptor> resultData { get; set; }

		public List<AmMessage> infoMessages { get; set; }

		public List<AmMessage> warningMessages { get; set; }

		public List<AmMessage> errorMessages { get; set; }

		public List<AmWorkflowStepResult> workflowStepResults { get; set; }

		public void FromXML(XElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			try
			{
				// Presence is tested with Elements but the items come from Element, so only the
				// first wrapper of a given name is read; children with other names are ignored.
				if (element.Elements("resultData").Any())
				{
					resultData = new List<AmDataItemDescriptor>();

					foreach (var x in element.Element("resultData").Elements("AmDataItemDescriptor"))
					{
						var d = new AmDataItemDescriptor();
						d.FromXML(x);
						resultData.Add(d);
					}
				}

				if (element.Elements("infoMessages").Any())
				{
					infoMessages = new List<AmMessage>();

					foreach (var x in element.Element("infoMessages").Elements("AmMessage"))
					{
						var d = new AmMessage();
						d.FromXML(x);
						infoMessages.Add(d);
					}
				}

				if (element.Elements("warningMessages").Any())
				{
					warningMessages = new List<AmMessage>();

					foreach (var x in element.Element("warningMessages").Elements("AmMessage"))
					{
						var d = new AmMessage();
						d.FromXML(x);
						warningMessages.Add(d);
					}
				}

				if (element.Elements("errorMessages").Any())
				{
					errorMessages = new List<AmMessage>();

					foreach (var x in element.Element("errorMessages").Elements("AmMessage"))
					{
						var d = new AmMessage();
						d.FromXML(x);
						errorMessages.Add(d);
					}
				}

				if (element.Elements("workflowStepResults").Any())
				{
					workflowStepResults = new List<AmWorkflowStepResult>();

					foreach (var x in element.Element("workflowStepResults").Elements("AmWorkflowStepResult"))
					{
						var d = new AmWorkflowStepResult();
						d.FromXML(x);
						workflowStepResults.Add(d);
					}
				}
			}
			catch (Exception ex)
			{
				// The null check sits outside the try, so a null element still throws
				// ArgumentNullException, while failures from the item parsers are wrapped here.
				throw new ArgumentException("AmResult FromXML parse error", ex);
			}
		}

		/// <summary>
		/// Appends to the element the caller passes in, so the caller chooses the outer element
		/// name; calling it twice on the same element adds duplicate wrappers.
		/// </summary>
		public void ToXML(XElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			// A list that is empty but not null still produces an empty wrapper, which FromXML
			// reads back as an empty list.
			if (resultData != null)
			{
				var resultDataElement = new XElement("resultData");
				foreach (var x in resultData)
				{
					var amDataItemDescriptorElement = new XElement("AmDataItemDescriptor");
					x.ToXML(amDataItemDescriptorElement);
					resultDataElement.Add(amDataItemDescriptorElement);
				}
				element.Add(resultDataElement);
			}

			if (infoMessages != null)
			{
				var infoMessagesElement = new XElement("infoMessages");
				foreach (var x in infoMessages)
				{
					var amMessageElement = new XElement("AmMessage");
					x.ToXML(amMessageElement);
					infoMessagesElement.Add(amMessageElement);
				}
				element.Add(infoMessagesElement);
			}

			if (warningMessages != null)
			{
				var warningMessagesElement = new XElement("warningMessages");
				foreach (var x in warningMessages)
				{
					var amMessageElement = new XElement("AmMessage");
					x.ToXML(amMessageElement);
					warningMessagesElement.Add(amMessageElement);
				}
				element.Add(warningMessagesElement);
			}

			if (errorMessages != null)
			{
				var errorMessagesElement = new XElement("errorMessages");
				foreach (var x in errorMessages)
				{
					var amMessageElement = new XElement("AmMessage");
					x.ToXML(amMessageElement);
					errorMessagesElement.Add(amMessageElement);
				}
				element.Add(errorMessagesElement);
			}

			if (workflowStepResults != null)
			{
				var workflowStepResultsElement = new XElement("workflowStepResults");
				foreach (var x in workflowStepResults)
				{
					var amWorkflowStepResultElement = new XElement("AmWorkflowStepResult");
					x.ToXML(amWorkflowStepResultElement);
					workflowStepResultsElement.Add(amWorkflowStepResultElement);
				}
				element.Add(workflowStepResultsElement);
			}
		}
	}
}

/*
 * Converts one workflow step result to and from attributes on a single XML element; workflowStep,
 * created and recorded are required, and the five text fields are optional.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
	public class AmWorkflowStepResult
	{
		public AmWorkflowStep workflowStep { get; set; }

		public string log { get; set; }

		public DateTime created { get; set; }

		public DateTime recorded { get; set; }

		public string command { get; set; }

		public string errorMsg { get; set; }

		public string stdErr { get; set; }

		public string stdOut { get; set; }

		public void FromXML(XElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			try
			{
				// The enum name is matched without regard to case; a missing workflowStep, created
				// or recorded attribute throws here and is rethrown as an ArgumentException.
				workflowStep = (AmWorkflowStep)Enum.Parse(typeof(AmWorkflowStep), element.Attribute("workflowStep").Value, true);
				// An absent optional attribute becomes null, while an attribute present with an
				// empty value yields an empty string, so ToXML writes it back again.
				log = element.Attribute("log") != null ? (string)element.Attribute("log") : null;
				created = (DateTime)element.Attribute("created");
				recorded = (DateTime)element.Attribute("recorded");
				command = element.Attribute("command") != null ? (string)element.Attribute("command") : null;
				errorMsg = element.Attribute("errorMsg") != null ? (string)element.Attribute("errorMsg") : null;
				stdErr = element.Attribute("stdErr") != null ? (string)element.Attribute("stdErr") : null;
				stdOut = element.Attribute("stdOut") != null ? (string)element.Attribute("stdOut") : null;
			}
			catch (Exception e)
			{
				throw new ArgumentException("AmResult FromXML parse error", e);
			}
		}

		public void ToXML(XElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			// XAttribute writes the enum by name and the dates in XML date-time form, which the
			// casts in FromXML read back.
			element.Add(
				new XAttribute("workflowStep", workflowStep),
				new XAttribute("created", created),
				new XAttribute("recorded", recorded));

			if (log != null)
			{
				element.Add(new XAttribute("log", log));
			}

			if (command != null)
			{
				element.Add(new XAttribute("command", command));
			}

			if (errorMsg != null)
			{
				element.Add(new XAttribute("errorMsg", errorMsg));
			}

			if (stdErr != null)
			{
				element.Add(new XAttribute("stdErr", stdErr));
			}

			if (stdOut != null)
			{
				element.Add(new XAttribute("stdOut", stdOut));
			}
		}
	}
}

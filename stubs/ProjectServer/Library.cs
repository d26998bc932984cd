// Stand-in for Project Server's library types (not served by any registry): the event context and
// the reading of Project Server errors out of a SOAP fault, called members only. A fault's detail
// holds its errors as elements named "error" at any depth, each with an "id" attribute and any
// other attributes as the error's attributes: <error id="1234" name="value" />.
using System;
using System.Collections.Generic;
using System.Web.Services.Protocols;
using System.Xml;

namespace Microsoft.Office.Project.Server.Library
{
    /// <summary>
    /// The context the eventing service hands to an event handler.
    /// </summary>
    public class PSContextInfo
    {
        private Guid siteGuid;

        public PSContextInfo(Guid siteGuid)
        {
            this.siteGuid = siteGuid;
        }

        public Guid SiteGuid
        {
            get { return siteGuid; }
        }
    }

    /// <summary>
    /// The Project Server errors carried in the detail of a SOAP fault.
    /// </summary>
    public class PSClientError
    {
        private List<PSErrorInfo> errors = new List<PSErrorInfo>();

        public PSClientError(SoapException ex)
        {
            if (ex.Detail == null)
            {
                return;
            }
            foreach (XmlElement error in ex.Detail.SelectNodes("descendant::error"))
            {
                List<String> names = new List<String>();
                List<String> values = new List<String>();
                foreach (XmlAttribute attribute in error.Attributes)
                {
                    if (attribute.Name != "id")
                    {
                        names.Add(attribute.Name);
                        values.Add(attribute.Value);
                    }
                }
                errors.Add(new PSErrorInfo(Int32.Parse(error.GetAttribute("id")), names.ToArray(), values.ToArray()));
            }
        }

        public PSErrorInfo[] GetAllErrors()
        {
            return errors.ToArray();
        }
    }

    /// <summary>
    /// One Project Server error: its number and its attributes, names and values by index.
    /// </summary>
    public class PSErrorInfo
    {
        private int errId;
        private String[] attributeNames;
        private String[] attributes;

        public PSErrorInfo(int errId, String[] attributeNames, String[] attributes)
        {
            this.errId = errId;
            this.attributeNames = attributeNames;
            this.attributes = attributes;
        }

        public int ErrId
        {
            get { return errId; }
        }

        public String[] ErrorAttributes
        {
            get { return attributes; }
        }

        public String[] ErrorAttributeNames()
        {
            return attributeNames;
        }
    }
}

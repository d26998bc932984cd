// Stand-in for Project Server's Events web service (a server program, not rebuilt): answers the
// three SOAP calls that the installer's proxy makes at <url>/_vti_bin/psi/events.asmx, keeps the
// event handler associations in memory and prints what it creates and deletes.
//   EventsService.exe http://127.0.0.1:<port>/
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

static class Program
{
    private const String NS = "http://schemas.microsoft.com/office/project/server/webservices/Events/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly Dictionary<Guid, XElement> associations = new Dictionary<Guid, XElement>();

    static void Main(String[] args)
    {
        String url = args[0].EndsWith("/") ? args[0] : args[0] + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Console.WriteLine("Events service listening on " + url + "_vti_bin/psi/events.asmx");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            String response;
            try
            {
                response = Answer(context.Request);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                // The fault carries no detail element, so PSClientError finds no errors in it;
                // Project Server puts its error numbers in the detail.
                response = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + Escape(ex.Message) + "</faultstring></soap:Fault>";
            }
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap.NamespaceName + "\"><soap:Body>" + response + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static String Escape(String text)
    {
        return new XText(text).ToString();
    }

    /// <summary>
    /// Carries out one call and gives the content of the response's body.
    /// </summary>
    private static String Answer(HttpListenerRequest request)
    {
        if (!request.Url.AbsolutePath.EndsWith("/_vti_bin/psi/events.asmx"))
        {
            throw new InvalidOperationException("No web service at " + request.Url.AbsolutePath);
        }
        XElement call = XDocument.Load(request.InputStream).Root.Element(Soap + "Body").Elements().First();
        switch (call.Name.LocalName)
        {
            case "ReadEventsList":
                return Response(call, EventsList());
            case "CreateEventHandlerAssociations":
                foreach (XElement row in call.Descendants().Where(e => e.Name.LocalName == "EventHandlers"))
                {
                    Guid uid = new Guid(Value(row, "EventHandlerUid"));
                    associations[uid] = row;
                    Console.WriteLine("Created association " + Describe(uid));
                }
                return Response(call, null);
            case "DeleteEventHandlerAssociations":
                foreach (XElement guid in call.Elements().Elements())
                {
                    Guid uid = new Guid(guid.Value);
                    if (associations.ContainsKey(uid))
                    {
                        Console.WriteLine("Deleted association " + Describe(uid));
                        associations.Remove(uid);
                    }
                }
                return Response(call, null);
            default:
                throw new InvalidOperationException("Unknown call " + call.Name.LocalName);
        }
    }

    private static String Value(XElement row, String column)
    {
        return (String)row.Elements().FirstOrDefault(e => e.Name.LocalName == column);
    }

    private static String Describe(Guid uid)
    {
        XElement row = associations[uid];
        return String.Format("{0}: event {1}, {2}, class {3}, assembly {4}", uid, Value(row, "EventId"), Value(row, "Name"), Value(row, "ClassName"), Value(row, "AssemblyName"));
    }

    /// <summary>
    /// The CubeAdmin events, with their PSEventID numbers.
    /// </summary>
    private static DataSet EventsList()
    {
        DataSet events = new DataSet("EventsDataSet");
        events.Namespace = "http://schemas.microsoft.com/office/project/server/webservices/EventsDataSet/";
        DataTable table = events.Tables.Add("Event");
        table.Columns.Add("EventId", typeof(int));
        table.Columns.Add("SourceName", typeof(String));
        table.Columns.Add("EventName", typeof(String));
        // Only these three events are listed, while Project Server lists every event it raises, so
        // a lookup of any other event finds no row.
        table.Rows.Add(175, "CubeAdmin", "CubeBuilt");
        table.Rows.Add(176, "CubeAdmin", "CubeBuilding");
        table.Rows.Add(183, "CubeAdmin", "CubeProcessed");
        return events;
    }

    /// <summary>
    /// The response element of a call, holding its result data set, schema and diffgram, if any.
    /// </summary>
    private static String Response(XElement call, DataSet result)
    {
        StringWriter text = new StringWriter();
        using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            writer.WriteStartElement(call.Name.LocalName + "Response", NS);
            if (result != null)
            {
                writer.WriteStartElement(call.Name.LocalName + "Result", NS);
                result.WriteXmlSchema(writer);
                result.WriteXml(writer, XmlWriteMode.DiffGram);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        return text.ToString();
    }
}

//------------------------------------------------------------------------------
// The Events web service proxy and its data sets: the calls and members that the installer makes.
//------------------------------------------------------------------------------

namespace Installer.wsEvents {
    using System;
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="EventsSoap", Namespace="http://schemas.microsoft.com/office/project/server/webservices/Events/")]
    public partial class Events : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Events() {
            // Every new proxy starts at the URL kept in the application's settings, so a caller
            // that must reach another server sets Url after construction and before the first
            // call.
            this.Url = global::Installer.Properties.Settings.Default.Installer_wsEvents_Events;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/office/project/server/webservices/Events/ReadEventsList", RequestNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", ResponseNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public EventsDataSet ReadEventsList() {
            // Invoke builds the SOAP request from the method's attributes, sends it with no
            // parameters and waits for the answer; a SOAP fault from the server surfaces as a
            // SoapException, and then no result is returned.
            object[] results = this.Invoke("ReadEventsList", new object[0]);
            // The wrapped response carries one return value, at index 0; the XmlSerializer reads
            // it into the method's declared return type, an EventsDataSet, so the cast holds.
            return ((EventsDataSet)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/office/project/server/webservices/Events/CreateEventHandlerAssociations", RequestNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", ResponseNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CreateEventHandlerAssociations(EventHandlersDataSet eventHandlers) {
            // The whole data set, every row it holds included, travels as the call's single
            // parameter; the call returns nothing, so success is known only by the absence of an
            // exception.
            this.Invoke("CreateEventHandlerAssociations", new object[] {
                        eventHandlers});
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/office/project/server/webservices/Events/DeleteEventHandlerAssociations", RequestNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", ResponseNamespace="http://schemas.microsoft.com/office/project/server/webservices/Events/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void DeleteEventHandlerAssociations(System.Guid[] eventHandlerUids) {
            // The array is sent as one parameter; an empty array still makes a round trip to the
            // server.
            this.Invoke("DeleteEventHandlerAssociations", new object[] {
                        eventHandlerUids});
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ReadEventHandlerAssociationsForEventCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Holds the values the asynchronous call returned, with the call's result at index 0, as
        /// Result expects.
        /// </summary>
        private object[] results;
        
        internal ReadEventHandlerAssociationsForEventCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public EventHandlersDataSet Result {
            get {
                // Throws when the call failed (the failure wrapped in a TargetInvocationException)
                // or was cancelled (an InvalidOperationException), so Result never hands back a
                // missing value in those cases.
                this.RaiseExceptionIfNecessary();
                return ((EventHandlersDataSet)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ReadEventsListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;
        
        internal ReadEventsListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public EventsDataSet Result {
            get {
                // The same rule as for the handler-associations result holds here: a failed or
                // cancelled call throws before results is read.
                this.RaiseExceptionIfNecessary();
                return ((EventsDataSet)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// The server's events: one Event row for each event, named by its source and event names.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EventsDataSet : System.Data.DataSet {
        
        /// <summary>
        /// Created once by the constructor; Event returns this same table each time, so rows read
        /// through it are the ones filled from the response.
        /// </summary>
        private DataTable tableEvent;
        
        public EventsDataSet() {
            this.DataSetName = "EventsDataSet";
            // The XML namespace the data set reads and writes under; the Events service program
            // sends its events list under this same namespace.
            this.Namespace = "http://schemas.microsoft.com/office/project/server/webservices/EventsDataSet/";
            // Tables.Add with a name creates the table and returns it; no table named Event may
            // already be in the set.
            this.tableEvent = this.Tables.Add("Event");
            // The columns are untyped, so callers read values by name and cast, e.g.
            // (int)row["EventId"]; a caller finds an event by its two names, e.g. SourceName
            // CubeAdmin with EventName CubeBuilding, which the Events service program lists with
            // EventId 176.
            this.tableEvent.Columns.Add("EventId", typeof(int));
            this.tableEvent.Columns.Add("SourceName", typeof(string));
            this.tableEvent.Columns.Add("EventName", typeof(string));
        }
        
        public DataTable Event {
            get {
                return this.tableEvent;
            }
        }
    }
    
    /// <summary>
    /// Event handler associations: which class of which assembly handles which event.
    /// </summary>
    [System.Serializable()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EventHandlersDataSet : System.Data.DataSet {
        
        /// <summary>
        /// A typed table, so associations are built through named properties instead of column
        /// strings.
        /// </summary>
        private EventHandlersDataTable tableEventHandlers;
        
        public EventHandlersDataSet() {
            this.DataSetName = "EventHandlersDataSet";
            this.Namespace = "http://schemas.microsoft.com/office/project/server/webservices/EventHandlersDataSet/";
            // The table is built by its own constructor, columns included, and then added; from
            // here the set owns it, and the same table cannot be added to a second data set.
            this.tableEventHandlers = new EventHandlersDataTable();
            this.Tables.Add(this.tableEventHandlers);
        }
        
        public EventHandlersDataTable EventHandlers {
            get {
                return this.tableEventHandlers;
            }
        }
        
        /// <summary>
        /// Overriding GetRowType and NewRowFromBuilder makes every row this table creates an
        /// EventHandlersRow, which is what lets NewEventHandlersRow cast the result of NewRow.
        /// </summary>
        public class EventHandlersDataTable : System.Data.DataTable {
            
            /// <summary>
            /// The table name and the column names below become the element names of each row in
            /// the serialized XML; the Events service program finds the associations by the
            /// EventHandlers element and these column names, so renaming any of them breaks the
            /// exchange.
            /// </summary>
            public EventHandlersDataTable() : base("EventHandlers") {
                this.Columns.Add("EventHandlerUid", typeof(System.Guid));
                this.Columns.Add("Name", typeof(string));
                this.Columns.Add("Description", typeof(string));
                this.Columns.Add("AssemblyName", typeof(string));
                this.Columns.Add("ClassName", typeof(string));
                this.Columns.Add("EventId", typeof(int));
                this.Columns.Add("Order", typeof(int));
            }
            
            /// <summary>
            /// The row has this table's columns but is detached: it is not in Rows, and so not
            /// sent, until AddEventHandlersRow is called; every column starts as DBNull.
            /// </summary>
            public EventHandlersRow NewEventHandlersRow() {
                return ((EventHandlersRow)(this.NewRow()));
            }
            
            /// <summary>
            /// Rows.Add throws if the row is already in a table's Rows or was made by another
            /// table.
            /// </summary>
            public void AddEventHandlersRow(EventHandlersRow row) {
                this.Rows.Add(row);
            }
            
            protected override System.Type GetRowType() {
                return typeof(EventHandlersRow);
            }
            
            /// <summary>
            /// DataTable calls this for each row it creates, NewRow included, passing the builder
            /// that ties the row to this table.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new EventHandlersRow(builder);
            }
        }
        
        public class EventHandlersRow : System.Data.DataRow {
            
            /// <summary>
            /// Internal, so rows come only from the table through its builder.
            /// </summary>
            internal EventHandlersRow(DataRowBuilder rb) : 
                    base(rb) {
            }
            
            public System.Guid EventHandlerUid {
                // Each getter casts the stored value directly: a column never set holds DBNull,
                // and reading it throws an InvalidCastException, so every column a caller reads
                // must be set first.
                get { return ((System.Guid)(this["EventHandlerUid"])); }
                set { this["EventHandlerUid"] = value; }
            }
            
            public string Name {
                get { return ((string)(this["Name"])); }
                set { this["Name"] = value; }
            }
            
            public string Description {
                get { return ((string)(this["Description"])); }
                set { this["Description"] = value; }
            }
            
            public string AssemblyName {
                get { return ((string)(this["AssemblyName"])); }
                set { this["AssemblyName"] = value; }
            }
            
            public string ClassName {
                get { return ((string)(this["ClassName"])); }
                set { this["ClassName"] = value; }
            }
            
            /// <summary>
            /// The EventId of an Event row in an EventsDataSet, naming the event this handler is
            /// for; the Events service program prints it as the event of each association it
            /// creates.
            /// </summary>
            public int EventId {
                get { return ((int)(this["EventId"])); }
                set { this["EventId"] = value; }
            }
            
            public int Order {
                get { return ((int)(this["Order"])); }
                set { this["Order"] = value; }
            }
        }
    }
}

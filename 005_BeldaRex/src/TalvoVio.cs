/*
 * Wraps a remote SOAP web service as a client object. Each remote operation has a blocking method,
 * which calls Invoke and unpacks the returned object array, and a pair of ...Async methods, which
 * call InvokeAsync and later raise a matching ...Completed event through a private On... handler.
 * Both paths share the endpoint Url, the credential settings and the completion callbacks held in
 * the fields. Url and UseDefaultCredentials hide the base properties. A client whose endpoint is
 * localhost on a port of 1024 or above gets default credentials, and loses them again if the Url
 * moves elsewhere before a caller sets credentials explicitly. IsLocalFileSystemWebService makes
 * that local-or-not decision for both the constructor and the Url setter.
 */
namespace BeldaRex {
    
    
    /// <summary>
    /// Every operation below is sent under the binding name and XML namespace declared on this
    /// class. Each SoapDocumentMethod attribute pairs a SOAP action with literal, wrapped
    /// parameters, so request elements are named after the method and its parameters, in the order
    /// they are declared.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="TalvoVioSoap", Namespace="http://www.pridenix.example")]
    public class TalvoVio : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Each ...OperationCompleted field caches the SendOrPostCallback for one operation. It
        /// stays null until the first async call of that operation, is created then and reused by
        /// every later call. The On... handler it wraps is the only route by which async
        /// completions reach the public events.
        /// </summary>
        private System.Threading.SendOrPostCallback GetActivationCodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback ActivateProductOperationCompleted;
        
        private System.Threading.SendOrPostCallback ActivateTrialExtensionCodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDownloadCountOperationCompleted;
        
        private System.Threading.SendOrPostCallback SaveDocumentOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendProgramErrorEmailOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendProgramErrorLogEmailOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetLatestVersionOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDownloadUrlOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetLatestUnPublicisedVersionOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckForUpdateOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetSpecificDownloadUrlOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckForExistingFilmOperationCompleted;
        
        private System.Threading.SendOrPostCallback SaveFilmOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetFilmUploadGroupListOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckLoginDetailsOperationCompleted;
        
        /// <summary>
        /// Tracks whether UseDefaultCredentials counts as chosen by a caller. While it is false,
        /// the Url setter may switch default credentials off on its own. Any write through the
        /// public UseDefaultCredentials setter makes it true. Only the constructor leaves it false,
        /// and only when the starting URL is local.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <summary>
        /// Points the client at its fixed endpoint through the overriding Url setter, then sets
        /// credentials based on that endpoint. In the local branch, the assignment to
        /// UseDefaultCredentials goes through the public setter, which sets the flag to true, so
        /// the flag must be cleared after it. Reversing those two lines would leave the flag true,
        /// and a later Url change could then never undo the automatic credentials.
        /// </summary>
        public TalvoVio() {
            this.Url = "http://www.pridenix.example/webservice/talvovio.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                // A non-local starting endpoint is treated as explicitly configured, so the Url
                // setter's credential check can never pass for this instance and only a caller
                // changes UseDefaultCredentials.
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Hides the base Url so that a change of endpoint can also take back default credentials
        /// that were turned on automatically. Reading it just returns the base value.
        /// </summary>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // Default credentials are dropped only when all three checks hold: the current URL
                // is local, the flag says no caller set credentials, and the new URL is not local.
                // Example: the current URL is localhost on port 8080 and the flag is false.
                // Setting a URL on another host turns credentials off, while moving to localhost
                // on port 9090 keeps them. The third check parses the new value, so a malformed
                // string can throw here before base.Url changes.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    // Writes the base property, not this.UseDefaultCredentials, so the flag stays
                    // false. Moving back to a local URL later leaves credentials off, because only
                    // the constructor turns them on automatically.
                    base.UseDefaultCredentials = false;
                }
                // The base URL is replaced only after the check, because the check has to compare
                // the old URL with the new one.
                base.Url = value;
            }
        }
        
        /// <summary>
        /// Hides the base property so that every assignment, the constructor's included, marks the
        /// credential choice as made explicitly. That stops the Url setter from overriding it.
        /// </summary>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Each ...Completed event is raised once for each finished ...Async call of its operation,
        /// whether it succeeded, failed or was cancelled, but only if a handler is attached at that
        /// moment. With no handler, the outcome is discarded, including any error.
        /// </summary>
        public event GetActivationCodeCompletedEventHandler GetActivationCodeCompleted;
        
        public event ActivateProductCompletedEventHandler ActivateProductCompleted;
        
        public event ActivateTrialExtensionCodeCompletedEventHandler ActivateTrialExtensionCodeCompleted;
        
        public event GetDownloadCountCompletedEventHandler GetDownloadCountCompleted;
        
        public event SaveDocumentCompletedEventHandler SaveDocumentCompleted;
        
        public event SendProgramErrorEmailCompletedEventHandler SendProgramErrorEmailCompleted;
        
        public event SendProgramErrorLogEmailCompletedEventHandler SendProgramErrorLogEmailCompleted;
        
        public event GetLatestVersionCompletedEventHandler GetLatestVersionCompleted;
        
        public event GetDownloadUrlCompletedEventHandler GetDownloadUrlCompleted;
        
        public event GetLatestUnPublicisedVersionCompletedEventHandler GetLatestUnPublicisedVersionCompleted;
        
        public event CheckForUpdateCompletedEventHandler CheckForUpdateCompleted;
        
        public event GetSpecificDownloadUrlCompletedEventHandler GetSpecificDownloadUrlCompleted;
        
        public event CheckForExistingFilmCompletedEventHandler CheckForExistingFilmCompleted;
        
        public event SaveFilmCompletedEventHandler SaveFilmCompleted;
        
        public event GetFilmUploadGroupListCompletedEventHandler GetFilmUploadGroupListCompleted;
        
        public event CheckLoginDetailsCompletedEventHandler CheckLoginDetailsCompleted;

        /// <summary>
        /// Blocking call. Invoke serialises regcode and hardwareid into the request and returns the
        /// response values as an object array, with the return value first and the out parameters
        /// after it in declared order. So results[0] is the bool outcome and results[1] is the
        /// activation code. A SOAP fault or transport failure surfaces as an exception from Invoke,
        /// so no out value is produced.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetActivationCode", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool GetActivationCode(string regcode, string hardwareid, out string activationcode) {
            object[] results = this.Invoke("GetActivationCode", new object[] {
                        regcode,
                        hardwareid});
            activationcode = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Passes null as userState, so the completion carries no caller token that could tell
        /// apart several calls running at once.
        /// </summary>
        public void GetActivationCodeAsync(string regcode, string hardwareid) {
            this.GetActivationCodeAsync(regcode, hardwareid, null);
        }
        
        /// <summary>
        /// Creates the shared completion callback on first use, then starts the request without
        /// blocking. The base class later calls that callback when a response, an error or a
        /// cancellation arrives. A non-null userState identifies this call for CancelAsync and for
        /// the completed event, and the base class refuses a second call that runs at the same time
        /// with the same non-null state object.
        /// </summary>
        public void GetActivationCodeAsync(string regcode, string hardwareid, object userState) {
            if ((this.GetActivationCodeOperationCompleted == null)) {
                this.GetActivationCodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetActivationCodeOperationCompleted);
            }
            this.InvokeAsync("GetActivationCode", new object[] {
                        regcode,
                        hardwareid}, this.GetActivationCodeOperationCompleted, userState);
        }
        
        /// <summary>
        /// Runs when InvokeAsync finishes. It casts the argument to InvokeCompletedEventArgs and
        /// copies its raw Results, Error, Cancelled flag and UserState into the operation's own
        /// event args before raising the event. On an error or a cancellation, Results is passed
        /// through as received, so handlers should check Error and Cancelled before reading any
        /// result.
        /// </summary>
        private void OnGetActivationCodeOperationCompleted(object arg) {
            if ((this.GetActivationCodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetActivationCodeCompleted(this, new GetActivationCodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends the same two inputs as GetActivationCode but reads two out values. results[1] is
        /// the activation code, results[2] is the product code and results[0] is the bool outcome.
        /// The indices follow the order of the out parameters in the signature, so reordering those
        /// parameters without matching the service contract would assign the values to the wrong
        /// outputs.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/ActivateProduct", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ActivateProduct(string regcode, string hardwareid, out string activationCode, out string productcode) {
            object[] results = this.Invoke("ActivateProduct", new object[] {
                        regcode,
                        hardwareid});
            activationCode = ((string)(results[1]));
            productcode = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        public void ActivateProductAsync(string regcode, string hardwareid) {
            this.ActivateProductAsync(regcode, hardwareid, null);
        }
        
        public void ActivateProductAsync(string regcode, string hardwareid, object userState) {
            if ((this.ActivateProductOperationCompleted == null)) {
                this.ActivateProductOperationCompleted = new System.Threading.SendOrPostCallback(this.OnActivateProductOperationCompleted);
            }
            // Only the inputs go into the request array. The two out values come back through the
            // results of the completed event rather than through parameters.
            this.InvokeAsync("ActivateProduct", new object[] {
                        regcode,
                        hardwareid}, this.ActivateProductOperationCompleted, userState);
        }
        
        private void OnActivateProductOperationCompleted(object arg) {
            if ((this.ActivateProductCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ActivateProductCompleted(this, new ActivateProductCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends extCode with hardwareid. results[1] holds the returned extension key, and
        /// results[0] holds the bool outcome.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/ActivateTrialExtensionCode", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ActivateTrialExtensionCode(string extCode, string hardwareid, out string extKey) {
            object[] results = this.Invoke("ActivateTrialExtensionCode", new object[] {
                        extCode,
                        hardwareid});
            extKey = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public void ActivateTrialExtensionCodeAsync(string extCode, string hardwareid) {
            this.ActivateTrialExtensionCodeAsync(extCode, hardwareid, null);
        }
        
        public void ActivateTrialExtensionCodeAsync(string extCode, string hardwareid, object userState) {
            if ((this.ActivateTrialExtensionCodeOperationCompleted == null)) {
                this.ActivateTrialExtensionCodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnActivateTrialExtensionCodeOperationCompleted);
            }
            this.InvokeAsync("ActivateTrialExtensionCode", new object[] {
                        extCode,
                        hardwareid}, this.ActivateTrialExtensionCodeOperationCompleted, userState);
        }
        
        private void OnActivateTrialExtensionCodeOperationCompleted(object arg) {
            if ((this.ActivateTrialExtensionCodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ActivateTrialExtensionCodeCompleted(this, new ActivateTrialExtensionCodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends an empty parameter array because the operation has no inputs. The count is unboxed
        /// straight from results[0].
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetDownloadCount", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetDownloadCount() {
            object[] results = this.Invoke("GetDownloadCount", new object[0]);
            return ((int)(results[0]));
        }
        
        public void GetDownloadCountAsync() {
            this.GetDownloadCountAsync(null);
        }
        
        public void GetDownloadCountAsync(object userState) {
            if ((this.GetDownloadCountOperationCompleted == null)) {
                this.GetDownloadCountOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDownloadCountOperationCompleted);
            }
            // The async form likewise sends an empty array, and its event args receive the raw
            // results for the count.
            this.InvokeAsync("GetDownloadCount", new object[0], this.GetDownloadCountOperationCompleted, userState);
        }
        
        private void OnGetDownloadCountOperationCompleted(object arg) {
            if ((this.GetDownloadCountCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDownloadCountCompleted(this, new GetDownloadCountCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The XmlElement attribute makes the serializer send docbinaryarray as a base64Binary
        /// element, so the whole array is encoded inside the request body. Base64 turns every 3
        /// bytes into 4 characters, so a 3,000-byte document becomes 4,000 characters of XML text.
        /// docname travels as a second element, and the bool outcome is results[0].
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/SaveDocument", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SaveDocument([global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] docbinaryarray, string docname) {
            object[] results = this.Invoke("SaveDocument", new object[] {
                        docbinaryarray,
                        docname});
            return ((bool)(results[0]));
        }
        
        public void SaveDocumentAsync(byte[] docbinaryarray, string docname) {
            this.SaveDocumentAsync(docbinaryarray, docname, null);
        }
        
        public void SaveDocumentAsync(byte[] docbinaryarray, string docname, object userState) {
            if ((this.SaveDocumentOperationCompleted == null)) {
                this.SaveDocumentOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSaveDocumentOperationCompleted);
            }
            // The byte array is placed in the parameter array and encoded only when the request is
            // sent, so the caller should leave it unchanged until the completed event fires.
            this.InvokeAsync("SaveDocument", new object[] {
                        docbinaryarray,
                        docname}, this.SaveDocumentOperationCompleted, userState);
        }
        
        private void OnSaveDocumentOperationCompleted(object arg) {
            if ((this.SaveDocumentCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SaveDocumentCompleted(this, new SaveDocumentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Uses the same base64 encoding of the byte array as SaveDocument and adds message as a
        /// third element. results[0] is the bool outcome.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/SendProgramErrorEmail", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SendProgramErrorEmail([global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] docbinaryarray, string docname, string message) {
            object[] results = this.Invoke("SendProgramErrorEmail", new object[] {
                        docbinaryarray,
                        docname,
                        message});
            return ((bool)(results[0]));
        }
        
        public void SendProgramErrorEmailAsync(byte[] docbinaryarray, string docname, string message) {
            this.SendProgramErrorEmailAsync(docbinaryarray, docname, message, null);
        }
        
        public void SendProgramErrorEmailAsync(byte[] docbinaryarray, string docname, string message, object userState) {
            if ((this.SendProgramErrorEmailOperationCompleted == null)) {
                this.SendProgramErrorEmailOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendProgramErrorEmailOperationCompleted);
            }
            this.InvokeAsync("SendProgramErrorEmail", new object[] {
                        docbinaryarray,
                        docname,
                        message}, this.SendProgramErrorEmailOperationCompleted, userState);
        }
        
        private void OnSendProgramErrorEmailOperationCompleted(object arg) {
            if ((this.SendProgramErrorEmailCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendProgramErrorEmailCompleted(this, new SendProgramErrorEmailCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Extends SendProgramErrorEmail with a subject element. The four request elements go out
        /// in the order of the object array, which has to match the parameter order in the
        /// signature.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/SendProgramErrorLogEmail", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SendProgramErrorLogEmail([global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] docbinaryarray, string docname, string message, string subject) {
            object[] results = this.Invoke("SendProgramErrorLogEmail", new object[] {
                        docbinaryarray,
                        docname,
                        message,
                        subject});
            return ((bool)(results[0]));
        }
        
        public void SendProgramErrorLogEmailAsync(byte[] docbinaryarray, string docname, string message, string subject) {
            this.SendProgramErrorLogEmailAsync(docbinaryarray, docname, message, subject, null);
        }
        
        public void SendProgramErrorLogEmailAsync(byte[] docbinaryarray, string docname, string message, string subject, object userState) {
            if ((this.SendProgramErrorLogEmailOperationCompleted == null)) {
                this.SendProgramErrorLogEmailOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendProgramErrorLogEmailOperationCompleted);
            }
            this.InvokeAsync("SendProgramErrorLogEmail", new object[] {
                        docbinaryarray,
                        docname,
                        message,
                        subject}, this.SendProgramErrorLogEmailOperationCompleted, userState);
        }
        
        private void OnSendProgramErrorLogEmailOperationCompleted(object arg) {
            if ((this.SendProgramErrorLogEmailCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendProgramErrorLogEmailCompleted(this, new SendProgramErrorLogEmailCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Takes no inputs and returns results[0] as a string. A null value in the results comes
        /// back as null, because a cast to string does not throw on null.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetLatestVersion", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLatestVersion() {
            object[] results = this.Invoke("GetLatestVersion", new object[0]);
            return ((string)(results[0]));
        }
        
        public void GetLatestVersionAsync() {
            this.GetLatestVersionAsync(null);
        }
        
        public void GetLatestVersionAsync(object userState) {
            if ((this.GetLatestVersionOperationCompleted == null)) {
                this.GetLatestVersionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLatestVersionOperationCompleted);
            }
            this.InvokeAsync("GetLatestVersion", new object[0], this.GetLatestVersionOperationCompleted, userState);
        }
        
        private void OnGetLatestVersionOperationCompleted(object arg) {
            if ((this.GetLatestVersionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLatestVersionCompleted(this, new GetLatestVersionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Returns the string in results[0] and hands back results[1] through UpdateMessage. Both
        /// are plain string casts, so either may be null.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetDownloadUrl", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDownloadUrl(out string UpdateMessage) {
            object[] results = this.Invoke("GetDownloadUrl", new object[0]);
            UpdateMessage = ((string)(results[1]));
            return ((string)(results[0]));
        }
        
        public void GetDownloadUrlAsync() {
            this.GetDownloadUrlAsync(null);
        }
        
        public void GetDownloadUrlAsync(object userState) {
            if ((this.GetDownloadUrlOperationCompleted == null)) {
                this.GetDownloadUrlOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDownloadUrlOperationCompleted);
            }
            this.InvokeAsync("GetDownloadUrl", new object[0], this.GetDownloadUrlOperationCompleted, userState);
        }
        
        private void OnGetDownloadUrlOperationCompleted(object arg) {
            if ((this.GetDownloadUrlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDownloadUrlCompleted(this, new GetDownloadUrlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Has the same shape as GetLatestVersion but names a different remote operation. Only
        /// results[0] is read.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetLatestUnPublicisedVersion", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLatestUnPublicisedVersion() {
            object[] results = this.Invoke("GetLatestUnPublicisedVersion", new object[0]);
            return ((string)(results[0]));
        }
        
        public void GetLatestUnPublicisedVersionAsync() {
            this.GetLatestUnPublicisedVersionAsync(null);
        }
        
        public void GetLatestUnPublicisedVersionAsync(object userState) {
            if ((this.GetLatestUnPublicisedVersionOperationCompleted == null)) {
                this.GetLatestUnPublicisedVersionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLatestUnPublicisedVersionOperationCompleted);
            }
            this.InvokeAsync("GetLatestUnPublicisedVersion", new object[0], this.GetLatestUnPublicisedVersionOperationCompleted, userState);
        }
        
        private void OnGetLatestUnPublicisedVersionOperationCompleted(object arg) {
            if ((this.GetLatestUnPublicisedVersionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLatestUnPublicisedVersionCompleted(this, new GetLatestUnPublicisedVersionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends version, regcode, productType and the PublicisedOnly flag as four elements, with
        /// the bool boxed into the parameter array and serialised as an XML boolean. The reply is
        /// the single string in results[0], and its meaning is decided by the service.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/CheckForUpdate", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckForUpdate(string version, string regcode, string productType, bool PublicisedOnly) {
            object[] results = this.Invoke("CheckForUpdate", new object[] {
                        version,
                        regcode,
                        productType,
                        PublicisedOnly});
            return ((string)(results[0]));
        }
        
        public void CheckForUpdateAsync(string version, string regcode, string productType, bool PublicisedOnly) {
            this.CheckForUpdateAsync(version, regcode, productType, PublicisedOnly, null);
        }
        
        public void CheckForUpdateAsync(string version, string regcode, string productType, bool PublicisedOnly, object userState) {
            if ((this.CheckForUpdateOperationCompleted == null)) {
                this.CheckForUpdateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckForUpdateOperationCompleted);
            }
            // The flag is boxed here too. Its position in the array must match its position in the
            // blocking call so that both build the same request.
            this.InvokeAsync("CheckForUpdate", new object[] {
                        version,
                        regcode,
                        productType,
                        PublicisedOnly}, this.CheckForUpdateOperationCompleted, userState);
        }
        
        private void OnCheckForUpdateOperationCompleted(object arg) {
            if ((this.CheckForUpdateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckForUpdateCompleted(this, new CheckForUpdateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Takes the same three string inputs as CheckForUpdate, without the flag, and returns the
        /// string in results[0].
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetSpecificDownloadUrl", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSpecificDownloadUrl(string version, string regcode, string productType) {
            object[] results = this.Invoke("GetSpecificDownloadUrl", new object[] {
                        version,
                        regcode,
                        productType});
            return ((string)(results[0]));
        }
        
        public void GetSpecificDownloadUrlAsync(string version, string regcode, string productType) {
            this.GetSpecificDownloadUrlAsync(version, regcode, productType, null);
        }
        
        public void GetSpecificDownloadUrlAsync(string version, string regcode, string productType, object userState) {
            if ((this.GetSpecificDownloadUrlOperationCompleted == null)) {
                this.GetSpecificDownloadUrlOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetSpecificDownloadUrlOperationCompleted);
            }
            this.InvokeAsync("GetSpecificDownloadUrl", new object[] {
                        version,
                        regcode,
                        productType}, this.GetSpecificDownloadUrlOperationCompleted, userState);
        }
        
        private void OnGetSpecificDownloadUrlOperationCompleted(object arg) {
            if ((this.GetSpecificDownloadUrlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetSpecificDownloadUrlCompleted(this, new GetSpecificDownloadUrlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends the Guid projectID as the only element and casts results[0] to FilmInfo, the
        /// object the XML serializer built from the response.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/CheckForExistingFilm", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public FilmInfo CheckForExistingFilm(System.Guid projectID) {
            object[] results = this.Invoke("CheckForExistingFilm", new object[] {
                        projectID});
            return ((FilmInfo)(results[0]));
        }
        
        public void CheckForExistingFilmAsync(System.Guid projectID) {
            this.CheckForExistingFilmAsync(projectID, null);
        }
        
        public void CheckForExistingFilmAsync(System.Guid projectID, object userState) {
            if ((this.CheckForExistingFilmOperationCompleted == null)) {
                this.CheckForExistingFilmOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckForExistingFilmOperationCompleted);
            }
            this.InvokeAsync("CheckForExistingFilm", new object[] {
                        projectID}, this.CheckForExistingFilmOperationCompleted, userState);
        }
        
        private void OnCheckForExistingFilmOperationCompleted(object arg) {
            if ((this.CheckForExistingFilmCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckForExistingFilmCompleted(this, new CheckForExistingFilmCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends a FilmInfo object and two file names as separate elements. The service's reply is
        /// the string in results[0].
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/SaveFilm", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SaveFilm(FilmInfo filmInfo, string uploadedFilename, string uploadedThumbnailname) {
            object[] results = this.Invoke("SaveFilm", new object[] {
                        filmInfo,
                        uploadedFilename,
                        uploadedThumbnailname});
            return ((string)(results[0]));
        }
        
        public void SaveFilmAsync(FilmInfo filmInfo, string uploadedFilename, string uploadedThumbnailname) {
            this.SaveFilmAsync(filmInfo, uploadedFilename, uploadedThumbnailname, null);
        }
        
        public void SaveFilmAsync(FilmInfo filmInfo, string uploadedFilename, string uploadedThumbnailname, object userState) {
            if ((this.SaveFilmOperationCompleted == null)) {
                this.SaveFilmOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSaveFilmOperationCompleted);
            }
            this.InvokeAsync("SaveFilm", new object[] {
                        filmInfo,
                        uploadedFilename,
                        uploadedThumbnailname}, this.SaveFilmOperationCompleted, userState);
        }
        
        /// <summary>
        /// Like every handler here, it does nothing when no SaveFilmCompleted handler is attached,
        /// so a failed async save goes unreported in that case.
        /// </summary>
        private void OnSaveFilmOperationCompleted(object arg) {
            if ((this.SaveFilmCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SaveFilmCompleted(this, new SaveFilmCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The response is deserialised into a DataTable built locally from the XML. Nothing in
        /// this class sends that table back, so edits to it stay on the client.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/GetFilmUploadGroupList", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetFilmUploadGroupList() {
            object[] results = this.Invoke("GetFilmUploadGroupList", new object[0]);
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void GetFilmUploadGroupListAsync() {
            this.GetFilmUploadGroupListAsync(null);
        }
        
        public void GetFilmUploadGroupListAsync(object userState) {
            if ((this.GetFilmUploadGroupListOperationCompleted == null)) {
                this.GetFilmUploadGroupListOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetFilmUploadGroupListOperationCompleted);
            }
            this.InvokeAsync("GetFilmUploadGroupList", new object[0], this.GetFilmUploadGroupListOperationCompleted, userState);
        }
        
        private void OnGetFilmUploadGroupListOperationCompleted(object arg) {
            if ((this.GetFilmUploadGroupListCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetFilmUploadGroupListCompleted(this, new GetFilmUploadGroupListCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Sends one FilmInfo as the only input and reads the bool outcome from results[0].
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pridenix.example/CheckLoginDetails", RequestNamespace="http://www.pridenix.example", ResponseNamespace="http://www.pridenix.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckLoginDetails(FilmInfo filmInfo) {
            object[] results = this.Invoke("CheckLoginDetails", new object[] {
                        filmInfo});
            return ((bool)(results[0]));
        }
        
        public void CheckLoginDetailsAsync(FilmInfo filmInfo) {
            this.CheckLoginDetailsAsync(filmInfo, null);
        }
        
        /// <summary>
        /// Requires no prior call. The callback is created here on first use, as in the other async
        /// methods.
        /// </summary>
        public void CheckLoginDetailsAsync(FilmInfo filmInfo, object userState) {
            if ((this.CheckLoginDetailsOperationCompleted == null)) {
                this.CheckLoginDetailsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckLoginDetailsOperationCompleted);
            }
            this.InvokeAsync("CheckLoginDetails", new object[] {
                        filmInfo}, this.CheckLoginDetailsOperationCompleted, userState);
        }
        
        private void OnCheckLoginDetailsOperationCompleted(object arg) {
            if ((this.CheckLoginDetailsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckLoginDetailsCompleted(this, new CheckLoginDetailsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Forwards to the base class, which cancels the pending call that was started with this
        /// same userState. That call's outcome is then reported through its ...Completed event as
        /// cancelled, if a handler is attached.
        /// </summary>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // A relative or malformed string makes the Uri constructor throw UriFormatException,
            // which passes on to the constructor or the Url setter that called this method.
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}

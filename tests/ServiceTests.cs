/*
 * Exercises the service connector loaded as "Service", whose actions are asynchronous and take a
 * ClientAuthorisation and a CancellationToken. The tasks are waited on with Wait or Result, so
 * each test runs an action to the end before it checks the vault. The tests cover sign-in and the
 * message given for each bad connection setting, lookup and search over an object type, the typed
 * upload fields of a class, and upload of new documents, revisions and customers with sub objects.
 * Each check reads the vault objects or the status and message of the result.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace MFiles.Tests
{
    public class ServiceTests : VaultTest
    {
        /// <summary>
        /// One authorisation and one token are shared by every call, since no test needs a real
        /// client token or cancellation.
        /// </summary>
        private static readonly ClientAuthorisation Auth = new ClientAuthorisation();
        private static readonly CancellationToken None = CancellationToken.None;

        private ActionResult Upload(Host.ConnectorHost host, string document_path, params string[] fields)
        {
            var upload = host.Action<IUpload>(out var settings);
            var definition = new FieldSetDefinition("Upload");
            upload.GetBuiltinUploadFieldsAsync(host.Context, host.ConnectionSettings, Auth, settings, definition, None).Wait();
            // The builtin fields must be in the definition before Fields can map the "name=value"
            // strings onto it, so the first call is waited on.
            return upload.UploadDocumentAsync(host.Context, host.ConnectionSettings, Auth, settings, Fields(definition, fields), document_path, null, new DocumentReferenceCollection(), None).Result;
        }

        /// <summary>A customer with no file, and a Contact person sub object for each name.</summary>
        private ActionResult UploadCustomer(DocumentReferenceCollection references, params string[] contact_names)
        {
            // The customer is uploaded without a file: "Create Document=false" and a null document
            // path are passed together.
            var host = Load("Service");
            var upload = host.Action<IUpload>(out var settings);
            var definition = new FieldSetDefinition("Upload");
            upload.GetBuiltinUploadFieldsAsync(host.Context, host.ConnectionSettings, Auth, settings, definition, None).Wait();
            var fields = Fields(definition, "Create Document=false", "Object Type=101 - Customer", "Class=3 - Customer", "Name or title=Initech");
            foreach (var name in contact_names)
            {
                // Each contact is added from the "Sub Object" template of the "Sub Objects" field
                // set; the cast to FieldSet gives access to AddFromTemplate.
                var sub_object = ((FieldSet)fields.FieldSets["Sub Objects"]).AddFromTemplate("Sub Object", "Contact " + name);
                sub_object.SetField("Object Type", "102 - Contact person");
                sub_object.SetField("Class", "4 - Contact person");
                sub_object.SetField("Name or title", name);
            }

            // The caller's reference collection receives the references of the created customer.
            return upload.UploadDocumentAsync(host.Context, host.ConnectionSettings, Auth, settings, fields, null, null, references, None).Result;
        }

        [Fact]
        public void CheckUserAuth_signs_in_to_the_vault()
        {
            var host = Load("Service");
            // CheckUserAuth builds a client from the connection settings and signs in, so success
            // here means the vault accepted the default credentials.
            var result = ((IConnector)host.Connector).CheckUserAuth(host.Context, host.ConnectionSettings, Auth);
            Assert.Equal(StatusCodes.Successful, result.Status);
        }

        /// <summary>
        /// Each case overrides one connection setting of a working set and expects AError with
        /// exactly this message; a Windows sign-in with the default user is refused like a wrong
        /// password.
        /// </summary>
        [Theory]
        [InlineData("ServiceUrl=", "Service URL is required")]
        [InlineData("ServiceUrl=not a url", "Service URL is not valid: Value=not a url")]
        [InlineData("Username=", "Username is required")]
        [InlineData("Password=", "Password is required")]
        [InlineData("VaultName=", "Vault Name is required")]
        [InlineData("AuthenticationType=Kerberos", "Invalid authentication type: Kerberos")]
        [InlineData("Password=wrong", "M-Files login failed: Wrong user name or password")]
        [InlineData("AuthenticationType=Windows", "M-Files login failed: Wrong user name or password")]
        [InlineData("VaultName=Other Vault", "Vault not found: Name='Other Vault'")]
        public void CreateClient_refuses_each_bad_setting_with_its_message(string setting, string message)
        {
            var host = Load("Service", setting);
            var result = ((IConnector)host.Connector).CheckUserAuth(host.Context, host.ConnectionSettings, Auth);
            Assert.Equal(StatusCodes.AError, result.Status);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public void CreateClient_signs_in_a_Windows_user()
        {
            // The domain user CORP\carol with her own password passes Windows sign-in, unlike the
            // default user in the theory above.
            var host = Load("Service", "AuthenticationType=Windows", "Username=CORP\\carol", "Password=carol-pass");
            Assert.Equal(StatusCodes.Successful, ((IConnector)host.Connector).CheckUserAuth(host.Context, host.ConnectionSettings, Auth).Status);
        }

        [Fact]
        public void Lookup_lists_the_objects_of_the_type_up_to_Max_Results()
        {
            var host = Load("Service");
            var lookup = host.Action<ILookup>(out var settings);
            settings["ObjectType"].Value = "101 - Customers";
            var result = lookup.LookupValuesAsync(host.Context, host.ConnectionSettings, Auth, settings, None).Result;
            // Each lookup value carries the object id as its value and the title as its name, in
            // id order.
            Assert.Equal(new[] { "1=Acme Corporation", "2=Globex" }, result.Values.Select(v => v.Value + "=" + v.Name));

            // MaxResults caps the number of values returned: with "1" only one of the two
            // customers comes back.
            settings["MaxResults"].Value = "1";
            Assert.Single(lookup.LookupValuesAsync(host.Context, host.ConnectionSettings, Auth, settings, None).Result.Values);
        }

        /// <summary>
        /// Filters match ignoring case: "ICE" finds "Service" and "Back Office", and "service"
        /// equals "Service"; with no filter all four departments come back in vault order.
        /// </summary>
        [Theory]
        [InlineData(null, null, "Sales,Finance,Service,Back Office")]
        [InlineData(FilterOperators.Contains, "ICE", "Service,Back Office")]
        [InlineData(FilterOperators.Equals, "service", "Service")]
        [InlineData(FilterOperators.StartsWith, "Serv", "Service")]
        [InlineData(FilterOperators.EndsWith, "ICE", "Service,Back Office")]
        [InlineData(FilterOperators.EndsWith, "Serv", "")]
        public void Search_filters_names_by_the_first_filter(FilterOperators? filter_operator, string text, string names)
        {
            var host = Load("Service");
            var search = host.Action<ISearch>(out var settings);
            settings["ObjectType"].Value = "201 - Departments";
            var query = new SearchQuery();
            if (filter_operator != null)
            {
                query.Filters.Add(new SearchFilter { Operator = filter_operator.Value, Value = text });
            }

            // A single search type, "Vault Object", is offered whatever the object type.
            Assert.Equal("Vault Object", search.GetSearchTypesAsync(host.Context, host.ConnectionSettings, Auth, settings, None).Result.SearchTypes.Single().Name);
            var nodes = search.SearchNodesAsync(host.Context, host.ConnectionSettings, Auth, settings, query, null, None).Result.Nodes;
            Assert.Equal(names, string.Join(",", nodes.Select(n => n.Name)));
        }

        [Fact]
        public void Upload_fields_offer_the_class_properties_typed_and_required()
        {
            var host = Load("Service");
            var upload = host.Action<IUpload>(out var settings);
            var definition = new FieldSetDefinition("Upload");
            upload.GetBuiltinUploadFieldsAsync(host.Context, host.ConnectionSettings, Auth, settings, definition, None).Wait();
            // The custom fields come from the properties of the chosen class, here 2 - Report.
            var result = upload.GetCustomUploadFieldsAsync(host.Context, host.ConnectionSettings, Auth, settings, Fields(definition, "Class=2 - Report"), definition.CustomFields, None).Result;

            Assert.Equal(StatusCodes.Successful, result.Status);
            Assert.Contains("Parent Document", definition.BuiltinFields.Select(f => f.Name));
            // Name or title and Document date are required (HasValue) and the rest optional; each
            // property's data type sets the field type.
            Assert.Equal("Name or title:String:HasValue,Description:String:Optional,Page count:Integer:Optional,Amount:Float:Optional,Approved:Boolean:Optional," +
                         "Document date:Date:HasValue,Department:Lookup:Optional,Regions:Multi Select Loookup:Optional",
                         string.Join(",", definition.CustomFields.Select(f => $"{f.Name}:{f.FieldType}:{f.Required}")));
        }

        [Fact]
        public void Upload_creates_a_document_with_its_properties_and_file()
        {
            var host = Load("Service");
            // "Regions=1|| 3||" holds a padded value and an empty trailing part, and "Unknown
            // field" matches no property; the upload still succeeds.
            var result = Upload(host, Temp("Q3.txt", "third quarter"), "Class=2 - Report", "Name or title=Q3 report", "Page count=12", "Amount=2.5",
                                "Approved=yes", "Document date=2024-03-05", "Department=2", "Regions=1|| 3||", "Unknown field=x");

            Assert.Equal(StatusCodes.Successful, result.Status);
            var version = Object(0, 4).Latest;
            Assert.Equal(1, version.Version);
            Assert.Equal("Q3 report", version.Title);
            Assert.Equal(2, version.Class);
            // Read in order of the property ids: 100 is the class, 0 the title, 1002 the page
            // count stored as a long, 1004 "yes" read as true, 1006 the department id and 1007 the
            // regions trimmed with the empty part dropped, giving "1,3".
            Assert.Equal(new object[] { 2, true, "Q3 report", 12L, 2.5, true, "2024-03-05", 2, "1,3" },
                         new[] { 100, 22, 0, 1002, 1003, 1004, 1005, 1006, 1007 }.Select(p => Property(version, p)));
            Assert.Equal("Q3.txt:third quarter", version.Files.Single().Name + "." + version.Files.Single().Extension + ":" + Encoding.UTF8.GetString(version.Files.Single().Content));
        }

        [Fact]
        public void Upload_leaves_out_an_unparseable_float()
        {
            var host = Load("Service");
            // An amount that does not parse as a number is dropped rather than failing the upload.
            Assert.Equal(StatusCodes.Successful, Upload(host, null, "Create Document=false", "Class=2 - Report", "Name or title=Draft", "Document date=2024-01-01", "Amount=abc").Status);
            Assert.DoesNotContain(Object(0, 4).Latest.Properties, p => p.PropertyDef == 1003);
        }

        [Fact]
        public void Upload_links_sub_objects_to_their_owner()
        {
            var references = new DocumentReferenceCollection();
            Assert.Equal(StatusCodes.Successful, UploadCustomer(references, "Peter").Status);
            // The references name the customer, object 3 of type 101, at version 1.
            Assert.Equal("ObjectId=3,ObjectTypeId=101,Version=1", string.Join(",", references.Select(r => r.Name + "=" + r.Value)));
            Assert.Empty(Object(101, 3).Latest.Files);
            // Property 1101 of the contact holds the id of its owner, customer 3.
            Assert.Equal(3, Property(Object(102, 1).Latest, 1101));
        }

        [Fact]
        public void Upload_destroys_what_it_created_when_a_sub_object_fails()
        {
            // The second contact has an empty name, so creating it fails after the customer and
            // the first contact were created.
            var result = UploadCustomer(new DocumentReferenceCollection(), "Peter", "");
            Assert.Equal("Create sub object failed - Required property is missing: Name or title", result.Message);
            // The customer is destroyed, and the check below shows that no contact person survives
            // either, so a failed sub object leaves no part of the upload behind.
            Assert.Null(Object(101, 3));
            Assert.DoesNotContain(Server.Vault.Objects, o => o.Type == 102);
        }

        /// <summary>
        /// Descriptors must begin with a numeric id, and Parent Document must be a plain number; "1
        /// - Quarterly report" is refused as a whole.
        /// </summary>
        [Theory]
        [InlineData("Object Type=Document", "A valid Object Type ID is required")]
        [InlineData("Class=Other document", "A valid Class ID is required")]
        [InlineData("Parent Document=1 - Quarterly report", "Parent Document is not a valid number: Value=1 - Quarterly report")]
        public void Upload_refuses_descriptors_that_do_not_parse(string field, string message)
        {
            Assert.Equal(message, Upload(Load("Service"), Temp("a.txt", "a"), field).Message);
        }

        [Fact]
        public void Lookup_refuses_an_object_type_that_does_not_parse()
        {
            var host = Load("Service");
            var lookup = host.Action<ILookup>(out var settings);
            // Lookup needs the same "id - name" form as the browse dialog; a bare name fails with
            // this message.
            settings["ObjectType"].Value = "Customers";
            Assert.Equal("A valid object type is required: Value='Customers'", lookup.LookupValuesAsync(host.Context, host.ConnectionSettings, Auth, settings, None).Result.Message);
        }

        [Fact]
        public void Upload_revision_replaces_the_content_and_checks_in()
        {
            // A revision of document 2: it is checked out, its file content is replaced and it is
            // checked in again.
            var result = Upload(Load("Service"), Temp("new.TXT", "revised"), "Parent Document=2");

            Assert.Equal(StatusCodes.Successful, result.Status);
            var obj = Object(0, 2);
            Assert.Null(obj.CheckedOutTo);
            // The stored file keeps the name "Invoice 1001.txt", so the upper-case TXT is taken as
            // the same extension and only the content and version change.
            Assert.Equal("2:Invoice 1001.txt:revised", $"{obj.Latest.Version}:{obj.Latest.Files[0].Name}.{obj.Latest.Files[0].Extension}:{Encoding.UTF8.GetString(obj.Latest.Files[0].Content)}");
            // Version 1 keeps its original content; the revision adds version 2 rather than
            // overwriting.
            Assert.StartsWith("Invoice 1001", Encoding.UTF8.GetString(obj.Versions[0].Files[0].Content));

            // A file with no extension fails the upload, and the check that follows shows the
            // document is not left checked out.
            Assert.StartsWith("Upload file error - ", Upload(Load("Service"), Temp("new", "no extension"), "Parent Document=2").Message);
            Assert.Null(obj.CheckedOutTo);
        }

        [Fact]
        public void Upload_revision_with_a_new_extension_swaps_the_file()
        {
            Assert.Equal(StatusCodes.Successful, Upload(Load("Service"), Temp("new.md", "# revised"), "Parent Document=2").Status);
            var file = Object(0, 2).Latest.Files.Single();
            // With a new extension the stored file becomes Invoice 1001.md, and the file version
            // is 2.
            Assert.Equal("Invoice 1001.md:# revised:2", $"{file.Name}.{file.Extension}:{Encoding.UTF8.GetString(file.Content)}:{file.Version}");
        }

        [Fact]
        public void Upload_revision_refuses_another_users_check_out_and_reuses_the_callers()
        {
            // Bob holds document 3, so the connector, signed in as alice, must refuse the
            // revision.
            CheckOut("bob", "bob-pass", 3);
            Assert.Equal("Parent document is checked out to another user", Upload(Load("Service"), Temp("a.txt", "a"), "Parent Document=3").Message);

            // Alice checks out document 2 herself first; the connector reuses that check-out
            // rather than refusing it.
            CheckOut("alice", "alice-pass", 2);
            Assert.Equal(StatusCodes.Successful, Upload(Load("Service"), Temp("a.txt", "mine"), "Parent Document=2").Status);
            // The reused check-out yields a single new version, 2, and the document is checked in
            // afterwards.
            Assert.Equal(2, Object(0, 2).Latest.Version);
            Assert.Null(Object(0, 2).CheckedOutTo);
        }

        /// <summary>
        /// Signs in as the given user and checks out the latest version of the document of type 0
        /// with this id.
        /// </summary>
        private void CheckOut(string user, string password, int document_id)
        {
            SignIn(user, password).CheckOutLatest(0, document_id);
        }
    }
}

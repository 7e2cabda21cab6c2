/*
 * Offers completion items for Jakarta web.xml and web-fragment.xml files and Tomcat context.xml
 * files, drawn from hand-written schema tables. GetCompletionsAsync picks a table by file name.
 * Complete then asks AndroidXmlCompletion.Context where the cursor sits and offers child element
 * names, an element's attributes, or an attribute's listed values. For any other position,
 * TextValues checks that the cursor is in an element's text. It then offers that element's text
 * values, or, for a name inside a servlet or filter mapping, the names that Declared finds in the
 * same document. Static initializers run in textual order, so WebFragmentXml, which copies
 * WebXml's entries, must stay below WebXml.
 */
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// Details for the deployment descriptors: meanings, what each one holds, and values — web.xml and context.xml.
internal sealed class DescriptorCompletion : ICompletionProvider
{
    /// <summary>
    /// Space-separated true and false, passed as TextValues by every boolean element in the web.xml
    /// table.
    /// </summary>
    private const string Boolean = "true false";

    /// <summary>
    /// The provider is registered for these language ids, but it only answers for the three
    /// descriptor file names that SchemaFor recognises.
    /// </summary>
    public IReadOnlyList<string> LanguageIds => ["msbuild", "xml"];
    /// <summary>
    /// Typing '&lt;' asks for completions, which is where element names are offered.
    /// </summary>
    public IReadOnlyList<string> TriggerCharacters => ["<"];

    /// The descriptor's schema: web.xml's and context.xml's own elements, or null in a file of neither.
    internal static IReadOnlyDictionary<string, DescriptorElement>? SchemaFor(string path)
        => Path.GetFileName(path).ToLowerInvariant() switch
        {
            "web.xml" => WebXml,
            "web-fragment.xml" => WebFragmentXml,
            "context.xml" => ContextXml,
            _ => null
        };

    /// <summary>
    /// Runs synchronously and hands back a completed task.
    /// </summary>
    public Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(CompletionRequest request, CancellationToken cancellationToken)
    {
        // Only the file name chooses the table, compared case-insensitively, so
        // "/app/WEB-INF/Web.XML" gets WebXml. A document without a path, or any other file name,
        // gets an empty list.
        IReadOnlyList<CompletionItem> items = request.Document.FilePath is { } path && SchemaFor(path) is { } schema
            ? Complete(schema, request.Text, request.Offset)
            : [];
        return Task.FromResult(items);
    }

    /// <summary>
    /// Shared by GetCompletionsAsync and any caller that already holds a schema, so a table can be
    /// completed against text without a document.
    /// </summary>
    internal static IReadOnlyList<CompletionItem> Complete(IReadOnlyDictionary<string, DescriptorElement> schema, string text, int offset)
    {
        // The context's Kind, Parent, Element and Attribute are the only parts used; they decide
        // which of the cases below applies.
        var context = AndroidXmlCompletion.Context(text, offset);
        switch (context.Kind)
        {
            case AndroidXmlCompletion.Position.ElementName:
                // Inside a known parent, its Children are offered, and an unknown parent offers
                // nothing. With no parent, only the schema's first value is offered, which each
                // table lists as its root: web-app, web-fragment or Context.
                string[] siblings = context.Parent is { } parent ? schema.GetValueOrDefault(parent)?.Children ?? [] : [schema.Values.First().Name];
                // Children that have no entry of their own, such as display-name or url-pattern
                // under web-app, still complete, through a bare element with empty documentation.
                return [.. siblings.Select(n => schema.GetValueOrDefault(n) ?? new DescriptorElement(n, "", "", "", [])).Select(e => new CompletionItem(e.Name, CompletionItemKind.Class) { Documentation = e.Documentation })];
            // The when guard sends an element missing from the schema past this case to the
            // empty-result case below.
            case AndroidXmlCompletion.Position.AttributeName when schema.GetValueOrDefault(context.Element) is { } element:
                // Detail previews the allowed values, so reloadable shows "true | false". An
                // attribute with no listed values, such as docBase, gets a null Detail.
                return [.. element.Attributes.Select(a => new CompletionItem(a.Name, CompletionItemKind.Property) { Documentation = a.Documentation, Detail = a.Values.Length > 0 ? string.Join(" | ", a.Values) : null })];
            // Attribute names are matched exactly, and the first match wins; an unknown element or
            // attribute falls through to the next case.
            case AndroidXmlCompletion.Position.AttributeValue when schema.GetValueOrDefault(context.Element)?.Attributes.FirstOrDefault(a => a.Name == context.Attribute) is { } attribute:
                // Each value is labelled with its attribute's name, e.g. choosing among Container
                // and Application for auth on Resource.
                return [.. attribute.Values.Select(v => new CompletionItem(v, CompletionItemKind.Value) { Detail = attribute.Name })];
            // This must stay after the guarded cases: it catches attribute positions whose guards
            // failed, so they return nothing instead of reaching TextValues.
            case AndroidXmlCompletion.Position.AttributeName or AndroidXmlCompletion.Position.AttributeValue:
                return [];
        }
        // Any other kind of position is tried as element text.
        return TextValues(schema, text, offset);
    }

    /// The values an element holds as text: a servlet or filter name in a mapping holds the ones this descriptor declares.
    private static IReadOnlyList<CompletionItem> TextValues(IReadOnlyDictionary<string, DescriptorElement> schema, string text, int offset)
    {
        // Clamping keeps an offset past the end of the text, or below zero, from throwing in the
        // searches below.
        offset = Math.Clamp(offset, 0, text.Length);
        // Searching backwards from the character just before the cursor finds the nearest tag that
        // has started. Math.Max keeps the start index at zero when the offset is zero.
        var open = text.LastIndexOf('<', Math.Max(0, offset - 1));
        // With no '<' before the cursor there is no element to be inside.
        if (open < 0)
            return [];
        // The first '>' after that '<' tells whether the tag was finished before the cursor.
        var close = text.IndexOf('>', open);
        // If the tag is still open at the cursor, as in "<dispatcher|", or it is an end tag, a
        // comment or other "<!" markup, or a "<?" instruction, the cursor is not in element text.
        // For "<dispatcher>|" the '>' lies before the cursor, so it goes on.
        if (close < 0 || close >= offset || text[open + 1] is '!' or '/' or '?')
            return [];
        // The element whose text holds the cursor; with none found, nothing is offered.
        if (AndroidXmlCompletion.Parent(text, offset) is not { } element)
            return [];
        // Parent is asked again at the start tag's own position. Its answer is what the checks
        // below compare with the mapping elements.
        var inside = AndroidXmlCompletion.Parent(text, open);
        // By default the element's own TextValues are offered, e.g. REQUEST, FORWARD, INCLUDE,
        // ASYNC and ERROR for dispatcher. An element not in the schema offers none.
        IEnumerable<string> values = schema.GetValueOrDefault(element)?.TextValues ?? [];
        // servlet-name inside servlet-mapping or filter-mapping offers the servlet names declared
        // in this same text instead of the table's values.
        if (element == "servlet-name" && (inside is "servlet-mapping" or "filter-mapping"))
            values = Declared(text, "servlet");
        // filter-name is only swapped for declared filter names inside filter-mapping. Under
        // filter itself it keeps the table's values.
        if (element == "filter-name" && inside == "filter-mapping")
            values = Declared(text, "filter");
        // Distinct drops names declared more than once. Each item's Detail names the element being
        // filled.
        return [.. values.Distinct().Select(v => new CompletionItem(v, CompletionItemKind.Value) { Detail = element })];
    }

    /// The names this descriptor declares: each declaration's name element directly inside its block.
    internal static IEnumerable<string> Declared(string text, string kind)
        => new Regex($"<{kind}>\\s*(?:<!--.*?-->\\s*|<description>.*?</description>\\s*|<display-name>.*?</display-name>\\s*)*<{kind}-name>\\s*([^<\\s]+)\\s*</{kind}-name>", RegexOptions.Singleline)
            .Matches(text).Select(m => m.Groups[1].Value);

    /// <summary>
    /// Keys are element names compared ordinally, so "Context" and "context" differ. A duplicate
    /// name makes ToDictionary throw while the static tables are built, failing the class's
    /// initialization.
    /// </summary>
    private static IReadOnlyDictionary<string, DescriptorElement> Schema(params DescriptorElement[] elements)
        => elements.ToDictionary(e => e.Name, StringComparer.Ordinal);

    /// <summary>
    /// This is a method, so PreResources, PostResources and JarResources each get their own array.
    /// Each array holds the same five attributes, with className and readOnly offering fixed
    /// values.
    /// </summary>
    private static DescriptorAttribute[] ResourceSetAttributes() => [
        new("className", "Its class.", ["org.apache.catalina.webresources.DirResourceSet", "org.apache.catalina.webresources.JarResourceSet", "org.apache.catalina.webresources.FileResourceSet"]),
        new("base", "The folder or jar mounted."),
        new("webAppMount", "Where it appears in the app (/WEB-INF/classes…)."),
        new("internalPath", "The part of it mounted."),
        new("readOnly", "Whether it can't be written.", ["true", "false"])];

    /// Jakarta EE's web.xml: the elements inside <web-app>, their attributes, and the values each takes.
    internal static readonly IReadOnlyDictionary<string, DescriptorElement> WebXml = Schema(
        new("web-app", "The web application's deployment descriptor.", "display-name description module-name context-param filter filter-mapping listener servlet servlet-mapping session-config mime-mapping welcome-file-list error-page jsp-config security-constraint login-config security-role env-entry resource-ref distributable request-character-encoding response-character-encoding deny-uncovered-http-methods absolute-ordering", "",
            Attributes: [new("version", "The Servlet version it's written for.", ["6.1", "6.0"]), new("metadata-complete", "True: annotations (@WebServlet…) are ignored, and this file says everything.", ["true", "false"]), new("xmlns", "Jakarta EE's namespace.", ["https://jakarta.ee/xml/ns/jakartaee"])]),
        // Servlet
        new("servlet", "Declares a servlet: its name and class (or JSP file).",
            "description display-name servlet-name servlet-class jsp-file init-param load-on-startup enabled async-supported run-as security-role-ref multipart-config"),
        new("servlet-mapping", "Maps URL patterns to a declared servlet.", "servlet-name url-pattern"),
        new("filter", "Declares a filter: its name and class.", "description display-name filter-name filter-class async-supported init-param"),
        new("filter-mapping", "Applies a declared filter to URL patterns or servlets.", "filter-name url-pattern servlet-name dispatcher"),
        new("listener", "A ServletContextListener, session or request listener.", "description display-name listener-class"),
        new("context-param", "An init parameter of the whole app (ServletContext.getInitParameter).", "description param-name param-value"),
        new("init-param", "An init parameter of the servlet or filter.", "description param-name param-value"),
        // Sessions and pages
        new("session-config", "Sessions: their timeout, cookie and tracking.", "session-timeout cookie-config tracking-mode"),
        new("cookie-config", "The session cookie.", "name domain path http-only secure max-age attribute"),
        new("welcome-file-list", "The pages tried for a folder's URL, in order.", "welcome-file"),
        new("error-page", "The page shown for an HTTP status or an exception.", "error-code exception-type location"),
        new("mime-mapping", "A file extension's content type.", "extension mime-type"),
        new("jsp-config", "JSP settings: tag libraries and property groups.", "taglib jsp-property-group"),
        new("taglib", "A tag library's URI and its TLD.", "taglib-uri taglib-location"),
        new("jsp-property-group", "Settings for the JSPs matching its URL patterns.",
            "description display-name url-pattern el-ignored page-encoding scripting-invalid is-xml include-prelude include-coda trim-directive-whitespaces default-content-type buffer error-on-undeclared-namespace"),
        // Security
        new("security-constraint", "Who may reach URLs, and over what transport.", "display-name web-resource-collection auth-constraint user-data-constraint"),
        new("web-resource-collection", "The URLs and HTTP methods a constraint covers.", "web-resource-name description url-pattern http-method http-method-omission"),
        new("auth-constraint", "The roles allowed (none: nobody).", "description role-name"),
        new("user-data-constraint", "The transport needed.", "description transport-guarantee"),
        new("login-config", "How users sign in.", "auth-method realm-name form-login-config"),
        new("form-login-config", "FORM sign-in's pages.", "form-login-page form-error-page"),
        new("security-role", "A role the app uses.", "description role-name"),
        // Other
        new("multipart-config", "File uploads (multipart/form-data).", "location max-file-size max-request-size file-size-threshold"),
        new("env-entry", "An environment entry (java:comp/env).", "description env-entry-name env-entry-type env-entry-value"),
        new("resource-ref", "A resource the app looks up (a DataSource…).", "description res-ref-name res-type res-auth res-sharing-scope"),
        new("dispatcher", "Which dispatches the filter applies to.", Children: "", TextValues: "REQUEST FORWARD INCLUDE ASYNC ERROR"),
        new("transport-guarantee", "NONE, or CONFIDENTIAL (HTTPS).", TextValues: "NONE INTEGRAL CONFIDENTIAL"),
        new("auth-method", "How users sign in.", TextValues: "BASIC DIGEST FORM CLIENT-CERT"),
        new("tracking-mode", "How sessions are tracked.", TextValues: "COOKIE URL SSL"),
        new("res-auth", "Who signs in to the resource.", TextValues: "Container Application"),
        new("res-sharing-scope", "Whether connections are shared.", TextValues: "Shareable Unshareable"),
        new("env-entry-type", "The entry's Java type.", TextValues: "java.lang.String java.lang.Integer java.lang.Boolean java.lang.Long java.lang.Double"),
        new("http-method", "An HTTP method.", TextValues: "GET POST PUT DELETE PATCH HEAD OPTIONS TRACE"),
        new("async-supported", "Whether it supports asynchronous processing.", TextValues: Boolean),
        new("enabled", "Whether the servlet is enabled.", TextValues: Boolean),
        new("el-ignored", "Whether EL (${…}) is left as text.", TextValues: Boolean),
        new("scripting-invalid", "Whether scriptlets are refused.", TextValues: Boolean),
        new("is-xml", "Whether the pages are JSP documents (XML).", TextValues: Boolean),
        new("trim-directive-whitespaces", "Whether lines left by directives are dropped.", TextValues: Boolean),
        new("http-only", "Whether scripts can't read the cookie.", TextValues: Boolean),
        new("secure", "Whether the cookie is sent over HTTPS only.", TextValues: Boolean),
        new("error-on-undeclared-namespace", "Whether an undeclared tag prefix is an error.", TextValues: Boolean),
        new("page-encoding", "The pages' character encoding.", TextValues: "UTF-8"),
        new("request-character-encoding", "The requests' default character encoding.", TextValues: "UTF-8"),
        new("response-character-encoding", "The responses' default character encoding.", TextValues: "UTF-8"));

    /// A web-fragment.xml: the root <web-fragment> first, then web.xml's other elements.
    internal static readonly IReadOnlyDictionary<string, DescriptorElement> WebFragmentXml = Schema([
        new("web-fragment", "A web fragment's deployment descriptor.", "name display-name description ordering context-param filter filter-mapping listener servlet servlet-mapping session-config mime-mapping welcome-file-list error-page jsp-config security-constraint login-config security-role env-entry resource-ref distributable request-character-encoding response-character-encoding deny-uncovered-http-methods", "",
            Attributes: [new("version", "The Servlet version it's written for.", ["6.1", "6.0"]), new("metadata-complete", "True: annotations (@WebServlet…) are ignored, and this file says everything.", ["true", "false"]), new("xmlns", "Jakarta EE's namespace.", ["https://jakarta.ee/xml/ns/jakartaee"])]),
        .. WebXml.Values.Where(e => e.Name != "web-app")]);

    /// Tomcat's context.xml: its root element, the elements inside it, their attributes and the values some of them take.
    internal static readonly IReadOnlyDictionary<string, DescriptorElement> ContextXml = Schema(
        new("Context", "A web application on Tomcat.", "Resource ResourceLink Environment Parameter Valve Realm Manager Loader Resources WatchedResource JarScanner CookieProcessor",
            Attributes:
            [
                new("path", "Its context path (only in server.xml)."),
                new("docBase", "Its files: a folder or a war."),
                new("reloadable", "Whether changed classes reload it.", ["true", "false"]),
                new("crossContext", "Whether it can reach other apps' contexts.", ["true", "false"]),
                new("cookies", "Whether sessions use cookies.", ["true", "false"]),
                new("useHttpOnly", "Whether the session cookie is HttpOnly.", ["true", "false"]),
                new("sessionCookieName", "The session cookie's name (JSESSIONID)."),
                new("antiResourceLocking", "Whether files are copied so they aren't locked (Windows).", ["true", "false"]),
                new("privileged", "Whether it may use Tomcat's own servlets.", ["true", "false"])
            ]),
        new("Resource", "A JNDI resource, such as a DataSource (java:comp/env/<name>).", Attributes:
        [
            new("name", "Its JNDI name, such as jdbc/Shop."),
            new("auth", "Who signs in to it.", ["Container", "Application"]),
            new("type", "Its Java type.", ["javax.sql.DataSource"]),
            new("driverClassName", "The JDBC driver's class.", ["org.postgresql.Driver", "com.mysql.cj.jdbc.Driver", "org.mariadb.jdbc.Driver", "com.microsoft.sqlserver.jdbc.SQLServerDriver", "oracle.jdbc.OracleDriver", "org.h2.Driver"]),
            new("url", "The JDBC URL."),
            new("username", "The database user."),
            new("password", "The database user's password."),
            new("maxTotal", "Most connections open at once."),
            new("maxIdle", "Most idle connections kept."),
            new("maxWaitMillis", "How long to wait for a connection."),
            new("factory", "The factory class that makes it."),
            new("closeMethod", "The method that closes it."),
            new("singleton", "Whether one instance is shared.", ["true", "false"])]),
        new("ResourceLink", "A link to a global resource.", Attributes:
        [
            new("name", "Its name in the app."),
            new("global", "The global resource's name."),
            new("type", "Its Java type.")]),
        new("Environment", "An environment entry (java:comp/env).", Attributes:
        [
            new("name", "Its name."),
            new("value", "Its value."),
            new("type", "Its Java type.", ["java.lang.String", "java.lang.Integer", "java.lang.Boolean"]),
            new("override", "Whether web.xml may change it.", ["true", "false"])]),
        new("Parameter", "A context init parameter.", Attributes:
        [
            new("name", "Its name."),
            new("value", "Its value."),
            new("override", "Whether web.xml may change it.", ["true", "false"])]),
        new("Valve", "A request-processing valve.", Attributes: [new("className", "Its class.", ["org.apache.catalina.valves.AccessLogValve", "org.apache.catalina.valves.RemoteAddrValve", "org.apache.catalina.valves.RemoteIpValve"])]),
        new("Realm", "Where users and roles come from.", Attributes: [new("className", "Its class.", ["org.apache.catalina.realm.DataSourceRealm", "org.apache.catalina.realm.UserDatabaseRealm", "org.apache.catalina.realm.JNDIRealm"])]),
        new("Manager", "The session manager.", Attributes:
        [
            new("pathname", "Where sessions are saved between restarts (empty: they aren't)."),
            new("maxActiveSessions", "Most sessions at once.")
        ]),
        new("Loader", "The class loader.", Attributes: [new("delegate", "Whether the parent loader goes first.", ["true", "false"])]),
        new("Resources", "The app's files, and extra ones mounted in.", "PreResources PostResources JarResources", Attributes:
        [
            new("cachingAllowed", "Whether files are cached.", ["true", "false"]),
            new("cacheMaxSize", "The cache's size, in kB.")
        ]),
        new("PreResources", "Files mounted before the app's own.", Attributes: ResourceSetAttributes()),
        new("PostResources", "Files mounted after the app's own (WEB-INF/lib jars…).", Attributes: ResourceSetAttributes()),
        new("JarResources", "A jar's files mounted as the app's.", Attributes: ResourceSetAttributes()),
        new("WatchedResource", "A file whose change reloads the app.", TextValues: "WEB-INF/web.xml"),
        new("JarScanner", "How jars are scanned for annotations and TLDs."),
        new("CookieProcessor", "How cookies are read and written.", Attributes: [new("sameSiteCookies", "The SameSite attribute.", ["unset", "none", "lax", "strict"])]));
}

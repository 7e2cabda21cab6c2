/*
 * Tests completion for web.xml, JSP, application.properties and Android layout XML. Write puts
 * project files under the context's Work folder, and CompleteAsync asks every provider registered
 * for a language. Each test sets up the files a provider reads, such as a pom, the configuration
 * metadata or an SDK platform folder, before asking for completions at the caret.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java.Tests;

/// <summary>The completions of web.xml, JSP, Spring Boot's application.properties and Android's resource XML, at the caret ('|').</summary>
public sealed class CompletionTests : IDisposable
{
    /// <summary>
    /// Each test gets its own context and work folder, released by Dispose.
    /// </summary>
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    string Write(string relative, string text)
    {
        var path = Path.Combine(_context.Work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings are normalized to "\n" so that the text on disk matches the text the tests
        // hand to the providers.
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>The labels every registered provider of the language offers at the caret.</summary>
    async Task<List<string>> CompleteAsync(string language, string path, string textWithCaret)
    {
        // The text must contain '|'. Without it IndexOf returns -1 and Remove throws.
        var offset = textWithCaret.IndexOf('|');
        var text = textWithCaret.Remove(offset, 1);
        var labels = new List<string>();
        // Labels from every matching provider are appended in the order they are registered, so
        // the exact-list asserts also fail if a second provider adds anything.
        foreach (var provider in _context.Recording.All<ICompletionProvider>().Where(p => p.LanguageIds.Contains(language)))
            labels.AddRange((await provider.GetCompletionsAsync(new CompletionRequest(new TestDocument(path, text), text, offset, null), default)).Select(i => i.Label));
        return labels;
    }

    [Fact]
    public async Task WebXmlOffersTheElementsInsideItsParentAndAnElementsValues()
    {
        var path = Path.Combine(_context.Work, "src/main/webapp/WEB-INF/web.xml");
        // Inside servlet only servlet's child elements are offered, so welcome-file-list, which
        // belongs to web-app, is absent.
        var inServlet = await CompleteAsync("xml", path, "<web-app>\n  <servlet>\n    <|\n  </servlet>\n</web-app>\n");
        Assert.Contains("servlet-class", inServlet);
        Assert.DoesNotContain("welcome-file-list", inServlet);
        // Inside transport-guarantee the element's allowed values are offered, in the order given.
        Assert.Equal(["NONE", "INTEGRAL", "CONFIDENTIAL"],
            await CompleteAsync("xml", path, "<web-app><security-constraint><user-data-constraint><transport-guarantee>|"));
        // The same text in a file that is not WEB-INF/web.xml gets no completions at all.
        Assert.Empty(await CompleteAsync("xml", Path.Combine(_context.Work, "other.xml"), "<web-app>\n  <|"));
    }

    [Fact]
    public async Task JspOffersDirectivesAttributesAndTheTagsOfADeclaredLibrary()
    {
        var path = Path.Combine(_context.Work, "index.jsp");
        Assert.Contains("contentType", await CompleteAsync("jsp", path, "<%@ page |"));
        Assert.Contains("jsp:include", await CompleteAsync("jsp", path, "<jsp:|"));
        var core = await CompleteAsync("jsp", path, "<%@ taglib prefix=\"c\" uri=\"jakarta.tags.core\" %>\n<c:|");
        Assert.Contains("c:forEach", core);
        // A taglib still being typed above another one binds nothing, and the other still binds.
        var typing = await CompleteAsync("jsp", path, "<%@ taglib prefix=\"fmt\" uri=\"jakarta.tags.fmt\"\n<%@ taglib prefix=\"c\" uri=\"jakarta.tags.core\" %>\n<c:|");
        Assert.Contains("c:forEach", typing);
    }

    [Fact]
    public async Task ApplicationPropertiesOffersTheProjectsSpringBootPropertiesAndTheirValues()
    {
        // A Spring Boot project, marked by the starter parent, whose properties files get property
        // completion.
        Write("pom.xml", """
            <project>
              <parent><groupId>org.springframework.boot</groupId><artifactId>spring-boot-starter-parent</artifactId><version>3.5.6</version></parent>
              <artifactId>demo</artifactId>
              <build><plugins><plugin><groupId>org.springframework.boot</groupId><artifactId>spring-boot-maven-plugin</artifactId></plugin></plugins></build>
            </project>
            """);
        // What the Spring Boot configuration processor leaves in a build's output.
        Write("target/classes/META-INF/spring-configuration-metadata.json", """
            {"properties": [
              {"name": "server.port", "type": "java.lang.Integer", "description": "Server HTTP port.", "defaultValue": 8080},
              {"name": "server.shutdown", "type": "java.lang.String"},
              {"name": "spring.main.banner-mode", "type": "java.lang.String"}
            ],
             "hints": [{"name": "spring.main.banner-mode", "values": [{"value": "off"}, {"value": "console"}, {"value": "log"}]}]}
            """);
        var path = Write("src/main/resources/application.properties", "");
        // Only names under the typed prefix are offered, so spring.main.banner-mode is left out.
        Assert.Equal(["server.port", "server.shutdown"], await CompleteAsync("properties", path, "server.|"));
        // After '=' the values come from the metadata's hints for that property.
        Assert.Equal(["off", "console", "log"], await CompleteAsync("properties", path, "spring.main.banner-mode=|"));
        // Only application.properties is completed this way; messages.properties in the same
        // folder gets nothing.
        Assert.Empty(await CompleteAsync("properties", Write("src/main/resources/messages.properties", ""), "server.|"));
    }

    [Fact]
    public async Task AndroidLayoutsOfferTheCompileSdksWidgetsAttributesAndValues()
    {
        // An SDK platform's data, as local.properties' sdk.dir finds it.
        var data = Path.Combine(_context.Root, "sdk", "platforms", "android-36", "data");
        Directory.CreateDirectory(Path.Combine(data, "res", "values"));
        // Each line starting with W names a widget class followed by its superclasses. This lets
        // TextView inherit View's attributes.
        File.WriteAllText(Path.Combine(data, "widgets.txt"), "Wandroid.widget.TextView android.view.View java.lang.Object\nWandroid.view.View java.lang.Object\n");
        File.WriteAllText(Path.Combine(data, "res", "values", "attrs.xml"), """
            <resources>
              <attr name="visibility"><enum name="visible" value="0"/><enum name="invisible" value="1"/><enum name="gone" value="2"/></attr>
              <attr name="text" format="string"/>
              <declare-styleable name="View"><attr name="visibility"/></declare-styleable>
              <declare-styleable name="TextView"><attr name="text"/></declare-styleable>
            </resources>
            """);
        // sdk.dir points at the fake SDK, and compileSdk 36 picks its android-36 platform.
        Write("local.properties", "sdk.dir=" + Path.Combine(_context.Root, "sdk"));
        Write("app/build.gradle.kts", "android {\n    compileSdk = 36\n}\n");
        var layout = Path.Combine(_context.Work, "app/src/main/res/layout/main.xml");
        const string start = "<LinearLayout xmlns:android=\"http://schemas.android.com/apk/res/android\">\n  ";
        // The offered tags are the widgets' short class names.
        Assert.Equal(["TextView", "View"], await CompleteAsync("xml", layout, start + "<|"));
        var attributes = await CompleteAsync("xml", layout, start + "<TextView android:|");
        Assert.Contains("android:text", attributes);
        // visibility is declared for View, not TextView, so its presence shows that attributes are
        // inherited through the superclass chain in widgets.txt.
        Assert.Contains("android:visibility", attributes);
        // An attribute's enum values are offered inside its quotes.
        Assert.Equal(["visible", "invisible", "gone"], await CompleteAsync("xml", layout, start + "<TextView android:visibility=\"|"));
    }
}

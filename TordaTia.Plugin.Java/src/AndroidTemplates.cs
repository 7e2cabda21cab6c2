/*
 * Builds the Android project templates the plugin offers and writes each new project to disk. All
 * makes five ProjectTemplate entries through Template; each entry's callback first asks the
 * GradleBuildProvider for a Gradle executable and then hands off to CreateAsync. CreateAsync
 * derives a package name from the project name and writes the shared Gradle files: settings, the
 * version catalog from Catalog, the root build, properties, ignore files, and the module build
 * from ModuleBuild. It then writes either the library sources or the manifest, resources and the
 * output of one of the three activity writers. Every file goes through Write, and the path of the
 * main source file becomes the result's file; last, if Gradle was found, it runs "gradle wrapper"
 * in the new directory.
 */
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>"Android" templates: Compose, XML-view (Kotlin or Java) apps,
/// libraries, and keypad-phone apps.</summary>
internal static class AndroidTemplates
{
    /// <summary>
    /// Every template from All is filed under this one category.
    /// </summary>
    private const string Category = "Android";

    /// <summary>
    /// These strings are written into the [versions] table by Catalog, so the generated build gets
    /// its versions from here; AndroidGradlePlugin also appears in each template's description.
    /// </summary>
    internal const string AndroidGradlePlugin = "9.4.1";
    /// <summary>
    /// Used as the version of the Kotlin Compose compiler plugin entry in the catalog, which is
    /// emitted only for Compose kinds.
    /// </summary>
    internal const string Kotlin = "2.2.10";
    /// <summary>
    /// The only Compose version in the catalog: the ui, ui-graphics, ui-tooling, ui-test and
    /// material3 entries carry no version.ref and get their versions from this BOM through
    /// platform(...) in ModuleBuild.
    /// </summary>
    internal const string ComposeBom = "2026.06.01";
    internal const string ActivityCompose = "1.13.0";
    internal const string CoreKtx = "1.18.0";
    internal const string LifecycleRuntime = "2.10.0";
    internal const string AppCompat = "1.8.0";
    internal const string Material = "1.14.0";
    internal const string ConstraintLayout = "2.2.2";
    internal const string JUnit = "4.13.2";
    internal const string AndroidXJUnit = "1.3.0";
    internal const string Espresso = "3.7.0";

    /// <summary>
    /// CompileSdk is both compileSdk and, for apps, targetSdk; with MinSdk it forms the API range
    /// shown in each description, e.g. "API 24–36".
    /// </summary>
    internal const int CompileSdk = 36;
    internal const int MinSdk = 24;

    // These go after the manifest's <manifest ...> line, where the template's other lines put them.
    internal const string KeypadFeatures = """
            <uses-feature android:name="android.hardware.touchscreen" android:required="false" />
            <uses-feature android:name="android.hardware.faketouch" android:required="false" />


        """;

    /// <summary>
    /// The provider is only captured here; no Gradle lookup happens until a template is run. Order
    /// values step by 10 and the badge is "Kt" for Kotlin kinds and "J" for the Java one.
    /// </summary>
    public static IEnumerable<ProjectTemplate> All(GradleBuildProvider gradle) =>
    [
        Template(gradle, "android.compose", "Android App (Compose)", AndroidTemplate.Compose,
            "An Android app with one screen in Jetpack Compose, in Kotlin, with a unit test and an instrumented test",
            "Kt", order: 0),
        Template(gradle, "android.views.kotlin", "Android App (Views, Kotlin)", AndroidTemplate.KotlinViews,
            "An Android app with one activity and an XML layout (AppCompat, Material), in Kotlin",
            "Kt", order: 10),
        Template(gradle, "android.views.java", "Android App (Views, Java)", AndroidTemplate.JavaViews,
            "An Android app with one activity and an XML layout (AppCompat, Material), in Java",
            "J", order: 20),
        Template(gradle, "android.library", "Android Library", AndroidTemplate.Library,
            "An Android library module, in Kotlin, with a unit test",
            "Kt", order: 30),
        Template(gradle, "android.keypad.compose", "Android Keypad App (Compose)", AndroidTemplate.KeypadCompose,
            "An Android app for keypad phones without a touch screen, in Jetpack Compose: a list the " +
            "D-pad moves through, an options menu on the left soft key and back on the right",
            "Kt", order: 40)
    ];

    /// <summary>
    /// Wraps one AndroidTemplate kind in a ProjectTemplate whose create callback closes over gradle
    /// and kind, so all five templates share one creation path.
    /// </summary>
    private static ProjectTemplate Template(GradleBuildProvider gradle, string id, string name,
        AndroidTemplate kind, string description, string badge, int order)
    {
        // Runs when the user creates a project: the Gradle lookup comes first, and its result,
        // which CreateAsync accepts as null, decides whether a wrapper is added at the end.
        var template = new ProjectTemplate(id, name, Category, async (request, output, cancellationToken) =>
        {
            // Passes the project directory and output pane so any messages from the lookup go to
            // the same pane as the creation messages.
            var gradleExe = await gradle.EnsureGradleAsync(request.ProjectDirectory, output, cancellationToken);
            return await CreateAsync(request, kind, gradleExe, output, cancellationToken);
        })
        {
            // The versions are appended at run time, e.g. "... (Android Gradle Plugin 9.4.1, API
            // 24–36)". Only the Library kind gets the library icon and the default name
            // "AndroidLibrary"; KeypadCompose defaults to "KeypadApp" and the other three to
            // "AndroidApp".
            Description = $"{description} (Android Gradle Plugin {AndroidGradlePlugin}, API {MinSdk}–{CompileSdk})",
            Icon = kind == AndroidTemplate.Library ? ProjectTemplateIcon.Library : ProjectTemplateIcon.Console,
            Badge = badge,
            DefaultName = kind == AndroidTemplate.Library ? "AndroidLibrary"
                : kind == AndroidTemplate.KeypadCompose ? "KeypadApp" : "AndroidApp"
        };
        // Set as a property after the initializer, taking the value passed in from All.
        template.Order = order;
        return template;
    }

    /// <summary>
    /// Turns any project name into a Java package under com.example: lowercase it, keep only ASCII
    /// letters and digits, and prefix "app" when nothing is left or the first kept character is a
    /// digit, since a package segment can't start with one.
    /// </summary>
    internal static string PackageName(string name)
    {
        // Lowercasing comes before filtering, so non-ASCII letters are dropped either way: "My
        // App!" gives "myapp", "Über" gives "ber".
        var letters = new string(name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Worked cases: "2048 Game" keeps "2048game", which starts with a digit, so the result is
        // com.example.app2048game; "***" keeps nothing and gives com.example.app.
        return "com.example." + (letters.Length > 0 && char.IsAsciiLetter(letters[0]) ? letters : "app" + letters);
    }

    /// <summary>
    /// Writes every file of the chosen kind under request.ProjectDirectory, overwriting existing
    /// files, then optionally adds the Gradle wrapper. The result is always marked successful once
    /// it gets past the writes, even when the wrapper step fails, and names the main source file.
    /// </summary>
    internal static async Task<ProjectTemplateResult> CreateAsync(ProjectTemplateRequest request,
        AndroidTemplate kind, string? gradle, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;
        // The same package string becomes the source folders, the namespace and applicationId in
        // the module build, the package lines of every source file, and the value the instrumented
        // test expects.
        var package = PackageName(request.Name);
        // The single module's folder name; settings.gradle.kts includes it as ":app" or
        // ":library", and all module files go under it.
        var module = kind == AndroidTemplate.Library ? "library" : "app";
        // These two flags split the kinds: Compose and KeypadCompose use Compose, KotlinViews and
        // JavaViews use XML views, and Library is neither; Catalog and ModuleBuild compute the
        // same flags on their own.
        var compose = kind is AndroidTemplate.Compose or AndroidTemplate.KeypadCompose;
        var views = kind is AndroidTemplate.KotlinViews or AndroidTemplate.JavaViews;
        // Package dots become folders: com.example.myapp gives
        // app/src/main/java/com/example/myapp. Kotlin and Java sources both go under the java
        // folder.
        var sources = Path.Combine(module, "src", "main", "java", Path.Combine(package.Split('.')));
        // Local JVM unit tests, run without a device.
        var tests = Path.Combine(module, "src", "test", "java", Path.Combine(package.Split('.')));
        // Instrumented tests, which need a device or emulator.
        var deviceTests = Path.Combine(module, "src", "androidTest", "java", Path.Combine(package.Split('.')));

        // FAIL_ON_PROJECT_REPOS makes a module's own repositories block an error, so all libraries
        // resolve from the google and Maven Central repositories listed here. The project name
        // goes in unescaped as the root project's name.
        Write(directory, "settings.gradle.kts", $$"""
            pluginManagement {
                repositories {
                    google()
                    mavenCentral()
                    gradlePluginPortal()
                }
            }
            dependencyResolutionManagement {
                repositoriesMode.set(RepositoriesMode.FAIL_ON_PROJECT_REPOS)
                repositories {
                    google()
                    mavenCentral()
                }
            }

            rootProject.name = "{{request.Name}}"
            include(":{{module}}")
            """);
        // The Android Studio default: libraries and plugins in the version catalog.
        Write(directory, Path.Combine("gradle", "libs.versions.toml"), Catalog(kind));
        // The inner interpolation ends with a newline so the closing brace lands on its own line:
        // with Compose the block has two alias lines, without it one. Only the Android plugin for
        // this kind is declared, matching the single entry Catalog puts under [plugins].
        Write(directory, "build.gradle.kts", $$"""
            // Plugins every module uses, declared once (each module applies its own).
            plugins {
                alias(libs.plugins.android.{{(kind == AndroidTemplate.Library ? "library" : "application")}}) apply false
            {{(compose ? "    alias(libs.plugins.kotlin.compose) apply false\n" : "")}}}
            """);
        // android.useAndroidX is needed because every kind depends on AndroidX libraries; the JVM
        // arguments give the Gradle daemon a 2 GB heap and UTF-8 file encoding.
        Write(directory, "gradle.properties", """
            org.gradle.jvmargs=-Xmx2048m -Dfile.encoding=UTF-8
            android.useAndroidX=true
            """);
        // Root ignore list: Gradle caches, build output, the per-machine local.properties (SDK
        // location), IDE files and Kotlin's cache folder.
        Write(directory, ".gitignore", """
            .gradle/
            build/
            local.properties
            .idea/
            *.iml
            .kotlin/
            """);
        // The module's own build output folder is ignored separately.
        Write(directory, Path.Combine(module, ".gitignore"), """
            build/
            """);
        // The module build refers to catalog entries by accessor, so it only works alongside the
        // catalog written above for the same kind.
        Write(directory, Path.Combine(module, "build.gradle.kts"), ModuleBuild(kind, package));

        // Assigned in both branches; it holds the full path returned by Write and becomes the file
        // the result points at.
        string main;
        if (kind == AndroidTemplate.Library)
        {
            // An empty manifest is enough for a library: the package comes from the namespace in
            // the module build, and there is no activity to declare.
            Write(directory, Path.Combine(module, "src", "main", "AndroidManifest.xml"), """
                <?xml version="1.0" encoding="utf-8"?>
                <manifest xmlns:android="http://schemas.android.com/apk/res/android" />
                """);
            // The library's one public function; the unit test below calls it, so its text and the
            // expected string must change together.
            main = Write(directory, Path.Combine(sources, "Greeting.kt"), $$"""
                package {{package}}

                /** A greeting for [name], for apps that use this library. */
                fun greeting(name: String): String = "Hello, $name!"
                """);
            // Checks greeting("Android") against the exact string that Greeting.kt produces.
            Write(directory, Path.Combine(tests, "GreetingTest.kt"), $$"""
                package {{package}}

                import org.junit.Assert.assertEquals
                import org.junit.Test

                class GreetingTest {
                    @Test
                    fun greetsByName() {
                        assertEquals("Hello, Android!", greeting("Android"))
                    }
                }
                """);
        }
        else
        {
            // Every non-library kind gets a single launcher activity. ".MainActivity" is resolved
            // against the module's namespace, and exported="true" lets the launcher start it. For
            // KeypadCompose, KeypadFeatures marks touch input as optional, which Android otherwise
            // treats as required. Its text ends in a newline and a blank line, so the four spaces
            // that follow still indent the application line; for other kinds the empty string
            // leaves the line as it is.
            Write(directory, Path.Combine(module, "src", "main", "AndroidManifest.xml"), $$"""
                <?xml version="1.0" encoding="utf-8"?>
                <manifest xmlns:android="http://schemas.android.com/apk/res/android">

                {{(kind == AndroidTemplate.KeypadCompose ? KeypadFeatures : "")}}    <application
                        android:label="@string/app_name"
                        android:theme="@style/Theme.App">
                        <activity
                            android:name=".MainActivity"
                            android:exported="true">
                            <intent-filter>
                                <action android:name="android.intent.action.MAIN" />
                                <category android:name="android.intent.category.LAUNCHER" />
                            </intent-filter>
                        </activity>
                    </application>

                </manifest>
                """);
            // The name goes in as XML text, so &, <, >, " and ' are escaped: "Tom & Jerry" becomes
            // "Tom &amp; Jerry".
            Write(directory, Path.Combine(module, "src", "main", "res", "values", "strings.xml"), $"""
                <resources>
                    <string name="app_name">{System.Security.SecurityElement.Escape(request.Name)}</string>
                </resources>
                """);
            // Compose kinds use the platform's own Material theme because their dependencies don't
            // include the Material Components library; views kinds depend on that library, which
            // provides Theme.Material3.DayNight.NoActionBar. Either way the style is named
            // Theme.App, which the manifest's android:theme names.
            Write(directory, Path.Combine(module, "src", "main", "res", "values", "themes.xml"), compose
                ? """
                  <resources>
                      <style name="Theme.App" parent="android:Theme.Material.Light.NoActionBar" />
                  </resources>
                  """
                : """
                  <resources>
                      <style name="Theme.App" parent="Theme.Material3.DayNight.NoActionBar" />
                  </resources>
                  """);
            // Constraining all four sides of the TextView to the parent centers it. Its id
            // "greeting" is what both views activities pass to findViewById.
            if (views) // the layout; the activity refers to it by name
                Write(directory, Path.Combine(module, "src", "main", "res", "layout", "activity_main.xml"), """
                    <?xml version="1.0" encoding="utf-8"?>
                    <androidx.constraintlayout.widget.ConstraintLayout xmlns:android="http://schemas.android.com/apk/res/android"
                        xmlns:app="http://schemas.android.com/apk/res-auto"
                        android:layout_width="match_parent"
                        android:layout_height="match_parent">

                        <TextView
                            android:id="@+id/greeting"
                            android:layout_width="wrap_content"
                            android:layout_height="wrap_content"
                            app:layout_constraintBottom_toBottomOf="parent"
                            app:layout_constraintEnd_toEndOf="parent"
                            app:layout_constraintStart_toStartOf="parent"
                            app:layout_constraintTop_toTopOf="parent" />

                    </androidx.constraintlayout.widget.ConstraintLayout>
                    """);

            // Compose and KotlinViews share KotlinActivity and are told apart by the compose flag;
            // each writer returns the path of its MainActivity file.
            main = kind == AndroidTemplate.JavaViews
                ? JavaActivity(directory, sources, tests, deviceTests, package)
                : kind == AndroidTemplate.KeypadCompose
                    ? KeypadActivity(directory, sources, tests, deviceTests, package)
                    : KotlinActivity(directory, sources, tests, deviceTests, package, compose);
        }

        // A null gradle means the provider found no executable; the project is still written, just
        // without gradlew.
        if (gradle == null)
        {
            output.WriteLine("Gradle wasn't found, so there's no wrapper (gradlew). " +
                             "Install Gradle, or set it in Tools › Options › Java, to build.");
        }
        else if (await ProcessRunner.RunAsync(gradle, ["wrapper", "--quiet"], directory, output, cancellationToken) != 0)
        {
            // Any nonzero exit code from "gradle wrapper --quiet" only produces this message; the
            // files already written stay and the method carries on.
            output.WriteLine("Adding the Gradle wrapper didn't finish; the project builds with your Gradle instead.");
        }

        // Reports the derived package next to the name, so a name changed by PackageName (e.g. "My
        // App" shown as com.example.myapp) is visible.
        output.WriteLine($"Made {request.Name} ({package}). Build runs the Android Gradle Plugin, " +
                         "which downloads it and the libraries the first time.");
        // The first argument is always true here; main is the library's Greeting.kt or the app's
        // MainActivity file.
        return new ProjectTemplateResult(true, main);
    }

    /// <summary>The version catalog (gradle/libs.versions.toml), the Android Studio default.</summary>
    internal static string Catalog(AndroidTemplate kind)
    {
        // The same kind split as in CreateAsync, so the catalog lists exactly the versions,
        // libraries and plugins that ModuleBuild refers to.
        var compose = kind is AndroidTemplate.Compose or AndroidTemplate.KeypadCompose;
        var views = kind is AndroidTemplate.KotlinViews or AndroidTemplate.JavaViews;
        // The versions every kind needs: the Android and Kotlin plugins, core-ktx, and the three
        // test libraries.
        var catalog = new StringBuilder(
            $"[versions]\nagp = \"{AndroidGradlePlugin}\"\nkotlin = \"{Kotlin}\"\ncoreKtx = \"{CoreKtx}\"\njunit = \"{JUnit}\"\nandroidxJunit = \"{AndroidXJUnit}\"\nespresso = \"{Espresso}\"\n");
        // Compose kinds add lifecycle, activity-compose and the BOM version; views kinds add
        // AppCompat, Material and ConstraintLayout. No kind gets both.
        if (compose)
            catalog.Append($"lifecycleRuntime = \"{LifecycleRuntime}\"\nactivityCompose = \"{ActivityCompose}\"\ncomposeBom = \"{ComposeBom}\"\n");
        if (views)
            catalog.Append($"appcompat = \"{AppCompat}\"\nmaterial = \"{Material}\"\nconstraintlayout = \"{ConstraintLayout}\"\n");

        // Gradle turns the dashes in these keys into accessor dots, so androidx-core-ktx becomes
        // libs.androidx.core.ktx in ModuleBuild. The leading blank line separates this table from
        // [versions].
        catalog.Append("""

            [libraries]
            androidx-core-ktx = { group = "androidx.core", name = "core-ktx", version.ref = "coreKtx" }
            junit = { group = "junit", name = "junit", version.ref = "junit" }
            androidx-junit = { group = "androidx.test.ext", name = "junit", version.ref = "androidxJunit" }
            androidx-espresso-core = { group = "androidx.test.espresso", name = "espresso-core", version.ref = "espresso" }

            """);
        // Only the BOM entry has a version.ref; the Compose UI and material3 entries stay
        // unversioned and take their versions from the BOM wherever platform(...) applies it.
        if (compose)
            catalog.Append("""
                androidx-lifecycle-runtime-ktx = { group = "androidx.lifecycle", name = "lifecycle-runtime-ktx", version.ref = "lifecycleRuntime" }
                androidx-activity-compose = { group = "androidx.activity", name = "activity-compose", version.ref = "activityCompose" }
                androidx-compose-bom = { group = "androidx.compose", name = "compose-bom", version.ref = "composeBom" }
                androidx-ui = { group = "androidx.compose.ui", name = "ui" }
                androidx-ui-graphics = { group = "androidx.compose.ui", name = "ui-graphics" }
                androidx-ui-tooling = { group = "androidx.compose.ui", name = "ui-tooling" }
                androidx-ui-tooling-preview = { group = "androidx.compose.ui", name = "ui-tooling-preview" }
                androidx-ui-test-junit4 = { group = "androidx.compose.ui", name = "ui-test-junit4" }
                androidx-ui-test-manifest = { group = "androidx.compose.ui", name = "ui-test-manifest" }
                androidx-material3 = { group = "androidx.compose.material3", name = "material3" }

                """);
        // Each views entry here has a matching implementation line in ModuleBuild.
        if (views)
            catalog.Append("""
                androidx-appcompat = { group = "androidx.appcompat", name = "appcompat", version.ref = "appcompat" }
                material = { group = "com.google.android.material", name = "material", version.ref = "material" }
                androidx-constraintlayout = { group = "androidx.constraintlayout", name = "constraintlayout", version.ref = "constraintlayout" }

                """);

        // Exactly one Android plugin entry, library or application, which gives the accessor
        // libs.plugins.android.library or libs.plugins.android.application used by both build
        // files.
        catalog.Append($"""
            [plugins]
            {(kind == AndroidTemplate.Library ? "android-library = { id = \"com.android.library\", version.ref = \"agp\" }" : "android-application = { id = \"com.android.application\", version.ref = \"agp\" }")}

            """);
        // The Compose compiler plugin shares the Kotlin version entry instead of having one of its
        // own.
        if (compose)
            catalog.Append("kotlin-compose = { id = \"org.jetbrains.kotlin.plugin.compose\", version.ref = \"kotlin\" }\n");

        // Sections come out in the order versions, libraries, plugins.
        return catalog.ToString();
    }

    /// <summary>An app or library module's build.gradle.kts, against the catalog.</summary>
    private static string ModuleBuild(AndroidTemplate kind, string package)
    {
        // Library suppresses applicationId and the app-only defaultConfig lines below; compose
        // adds the Compose plugin, buildFeatures and test tooling.
        var compose = kind is AndroidTemplate.Compose or AndroidTemplate.KeypadCompose;
        var views = kind is AndroidTemplate.KotlinViews or AndroidTemplate.JavaViews;
        var library = kind == AndroidTemplate.Library;

        // Each dependency line is indented four spaces because it is interpolated at column zero
        // inside the dependencies block.
        var dependencies = new StringBuilder("    implementation(libs.androidx.core.ktx)\n");
        // The BOM is brought in with platform(...), which versions the unversioned Compose entries
        // that follow it.
        if (compose)
            dependencies.Append("""
                    implementation(libs.androidx.lifecycle.runtime.ktx)
                    implementation(libs.androidx.activity.compose)
                    implementation(platform(libs.androidx.compose.bom))
                    implementation(libs.androidx.ui)
                    implementation(libs.androidx.ui.graphics)
                    implementation(libs.androidx.ui.tooling.preview)
                    implementation(libs.androidx.material3)

                """);
        // These three match the views entries Catalog adds; the layout's ConstraintLayout and the
        // AppCompatActivity base class come from them.
        if (views)
            dependencies.Append("""
                    implementation(libs.androidx.appcompat)
                    implementation(libs.material)
                    implementation(libs.androidx.constraintlayout)

                """);
        // Test dependencies go in for every kind; this block has no trailing newline, so the
        // Compose block that may follow starts with its own blank line.
        dependencies.Append("""
                testImplementation(libs.junit)
                androidTestImplementation(libs.androidx.junit)
                androidTestImplementation(libs.androidx.espresso.core)
            """);
        // Instrumented Compose tests need the BOM applied again, because platform(...) on
        // implementation doesn't version androidTestImplementation entries; the tooling and test
        // manifest go only into debug builds.
        if (compose)
            dependencies.Append("""

                    androidTestImplementation(platform(libs.androidx.compose.bom))
                    androidTestImplementation(libs.androidx.ui.test.junit4)
                    debugImplementation(libs.androidx.ui.tooling)
                    debugImplementation(libs.androidx.ui.test.manifest)
                """);

        // For an app, the first inner interpolation puts "        applicationId =
        // \"com.example.myapp\"\n" before minSdk, and the second adds targetSdk, versionCode 1 and
        // versionName "1.0"; for a library both are empty. The namespace is always the package,
        // which the manifest's ".MainActivity" and the R class rely on.
        return $$"""
            plugins {
                alias(libs.plugins.android.{{(library ? "library" : "application")}})
            {{(compose ? "    alias(libs.plugins.kotlin.compose)\n" : "")}}}

            android {
                namespace = "{{package}}"
                compileSdk = {{CompileSdk}}

                defaultConfig {
            {{(library ? "" : $"        applicationId = \"{package}\"\n")}}        minSdk = {{MinSdk}}
            {{(library ? "" : $"        targetSdk = {CompileSdk}\n        versionCode = 1\n        versionName = \"1.0\"\n")}}
                    testInstrumentationRunner = "androidx.test.runner.AndroidJUnitRunner"
                }

                buildTypes {
                    release {
                        isMinifyEnabled = false
                    }
                }
            {{(compose ? "    buildFeatures {\n        compose = true\n    }\n" : "")}}}

            dependencies {
            {{dependencies.ToString().TrimEnd('\n')}}
            }
            """;
    }

    // Compose or views, Kotlin.
    private static string KotlinActivity(string directory, string sources, string tests, string deviceTests,
        string package, bool compose)
    {
        // Both variants define a top-level greeting function, which the shared GreetingTest calls.
        // The views variant also depends on R.layout.activity_main and R.id.greeting from the
        // layout written in CreateAsync; the Compose variant needs no layout and adds a preview of
        // the same Greeting composable.
        var main = Write(directory, Path.Combine(sources, "MainActivity.kt"), compose
            ? $$"""
                package {{package}}

                import android.os.Bundle
                import androidx.activity.ComponentActivity
                import androidx.activity.compose.setContent
                import androidx.compose.foundation.layout.Box
                import androidx.compose.foundation.layout.fillMaxSize
                import androidx.compose.material3.MaterialTheme
                import androidx.compose.material3.Surface
                import androidx.compose.material3.Text
                import androidx.compose.runtime.Composable
                import androidx.compose.ui.Alignment
                import androidx.compose.ui.Modifier
                import androidx.compose.ui.tooling.preview.Preview

                class MainActivity : ComponentActivity() {
                    override fun onCreate(savedInstanceState: Bundle?) {
                        super.onCreate(savedInstanceState)
                        setContent {
                            MaterialTheme {
                                Surface(modifier = Modifier.fillMaxSize()) {
                                    Greeting("Android")
                                }
                            }
                        }
                    }
                }

                /** What the screen says to [name]. */
                fun greeting(name: String): String = "Hello, $name!"

                @Composable
                fun Greeting(name: String, modifier: Modifier = Modifier) {
                    Box(modifier = modifier.fillMaxSize(), contentAlignment = Alignment.Center) {
                        Text(text = greeting(name), style = MaterialTheme.typography.headlineMedium)
                    }
                }

                @Preview(showBackground = true)
                @Composable
                fun GreetingPreview() {
                    MaterialTheme {
                        Greeting("Android")
                    }
                }
                """
            : $$"""
                package {{package}}

                import android.os.Bundle
                import android.widget.TextView
                import androidx.appcompat.app.AppCompatActivity

                class MainActivity : AppCompatActivity() {
                    override fun onCreate(savedInstanceState: Bundle?) {
                        super.onCreate(savedInstanceState)
                        setContentView(R.layout.activity_main)
                        findViewById<TextView>(R.id.greeting).text = greeting("Android")
                    }
                }

                /** What the screen says to [name]. */
                fun greeting(name: String): String = "Hello, $name!"
                """);

        // Written for both Kotlin app variants, since both have the same greeting function with
        // the same text.
        Write(directory, Path.Combine(tests, "GreetingTest.kt"), $$"""
            package {{package}}

            import org.junit.Assert.assertEquals
            import org.junit.Test

            class GreetingTest {
                @Test
                fun greetsByName() {
                    assertEquals("Hello, Android!", greeting("Android"))
                }
            }
            """);
        // The expected package is baked in at generation time and holds only as long as
        // applicationId in the module build stays equal to the package.
        Write(directory, Path.Combine(deviceTests, "AppTest.kt"), $$"""
            package {{package}}

            import androidx.test.ext.junit.runners.AndroidJUnit4
            import androidx.test.platform.app.InstrumentationRegistry
            import org.junit.Assert.assertEquals
            import org.junit.Test
            import org.junit.runner.RunWith

            /** Runs on a device or emulator (connectedAndroidTest). */
            @RunWith(AndroidJUnit4::class)
            class AppTest {
                @Test
                fun usesTheAppsPackage() {
                    val context = InstrumentationRegistry.getInstrumentation().targetContext
                    assertEquals("{{package}}", context.packageName)
                }
            }
            """);

        // Only MainActivity's path is returned; the test files are written but not reported.
        return main;
    }

    // Compose for keypad phones: no touch, so a list the D-pad moves through (lit while it
    // has the focus, OK picks it) and an options menu on the left soft key; back (the right
    // soft key on many phones) closes that menu first.
    private static string KeypadActivity(string directory, string sources, string tests, string deviceTests,
        string package)
    {
        // The generated screen puts a preview key handler on the outer Box, so the soft keys reach
        // it before any focused row. Options toggles the menu; the right soft key closes an open
        // menu or else calls onExit, which is finish(). The handler returns true for both key down
        // and key up, so neither event goes further, and any other key returns false and passes on
        // to the rows. A system BACK press goes to BackHandler, which is enabled only while the
        // menu is open. Each time menuOpen changes, LaunchedEffect moves focus to the menu's first
        // option or the list's first row, and list rows are disabled while the menu is shown.
        var main = Write(directory, Path.Combine(sources, "MainActivity.kt"), $$"""
            package {{package}}

            import android.os.Bundle
            import android.view.KeyEvent
            import androidx.activity.ComponentActivity
            import androidx.activity.compose.BackHandler
            import androidx.activity.compose.setContent
            import androidx.compose.foundation.background
            import androidx.compose.foundation.clickable
            import androidx.compose.foundation.layout.Box
            import androidx.compose.foundation.layout.Column
            import androidx.compose.foundation.layout.Row
            import androidx.compose.foundation.layout.fillMaxSize
            import androidx.compose.foundation.layout.fillMaxWidth
            import androidx.compose.foundation.layout.padding
            import androidx.compose.foundation.layout.safeDrawingPadding
            import androidx.compose.foundation.rememberScrollState
            import androidx.compose.foundation.verticalScroll
            import androidx.compose.material3.MaterialTheme
            import androidx.compose.material3.Surface
            import androidx.compose.material3.Text
            import androidx.compose.runtime.Composable
            import androidx.compose.runtime.LaunchedEffect
            import androidx.compose.runtime.getValue
            import androidx.compose.runtime.mutableStateOf
            import androidx.compose.runtime.remember
            import androidx.compose.runtime.setValue
            import androidx.compose.runtime.withFrameNanos
            import androidx.compose.ui.Alignment
            import androidx.compose.ui.Modifier
            import androidx.compose.ui.focus.FocusRequester
            import androidx.compose.ui.focus.focusRequester
            import androidx.compose.ui.focus.onFocusChanged
            import androidx.compose.ui.graphics.Color
            import androidx.compose.ui.input.key.KeyEventType
            import androidx.compose.ui.input.key.key
            import androidx.compose.ui.input.key.nativeKeyCode
            import androidx.compose.ui.input.key.onPreviewKeyEvent
            import androidx.compose.ui.input.key.type
            import androidx.compose.ui.res.stringResource
            import androidx.compose.ui.text.font.FontWeight
            import androidx.compose.ui.unit.dp

            class MainActivity : ComponentActivity() {
                override fun onCreate(savedInstanceState: Bundle?) {
                    super.onCreate(savedInstanceState)
                    setContent {
                        MaterialTheme {
                            Surface(modifier = Modifier.fillMaxSize()) {
                                KeypadScreen(onExit = ::finish)
                            }
                        }
                    }
                }
            }

            /** What a keypad phone's soft keys do here. */
            enum class SoftKey { Options, Back }

            /**
             * The soft key a key code is, or null. Phones differ: the left soft key may arrive as
             * SOFT_LEFT or MENU; the right one as SOFT_RIGHT, or as BACK, which BackHandler gets.
             */
            fun softKey(keyCode: Int): SoftKey? = when (keyCode) {
                KeyEvent.KEYCODE_SOFT_LEFT, KeyEvent.KEYCODE_MENU -> SoftKey.Options
                KeyEvent.KEYCODE_SOFT_RIGHT -> SoftKey.Back
                else -> null
            }

            /** What the status line says once an item is picked. */
            fun picked(item: String?): String = if (item == null) "Up and down to choose, OK to pick." else "You picked $item."

            val items = listOf("First item", "Second item", "Third item")

            @Composable
            fun KeypadScreen(onExit: () -> Unit) {
                var menuOpen by remember { mutableStateOf(false) }
                var chosen by remember { mutableStateOf<String?>(null) }
                val firstItem = remember { FocusRequester() }
                val firstOption = remember { FocusRequester() }

                // Back (the right soft key on many phones) closes the menu before it leaves the app.
                BackHandler(enabled = menuOpen) { menuOpen = false }
                // The focus starts on the list, and moves to the menu while it's open: once the
                // frame is laid out, as a request before that (at launch) is lost.
                LaunchedEffect(menuOpen) {
                    withFrameNanos { }
                    (if (menuOpen) firstOption else firstItem).requestFocus()
                }

                // Clear of the status bar and the navigation bar, which Android 15 and later draw over the app.
                Box(
                    modifier = Modifier.fillMaxSize().safeDrawingPadding().onPreviewKeyEvent { event ->
                        val key = softKey(event.key.nativeKeyCode) ?: return@onPreviewKeyEvent false
                        if (event.type == KeyEventType.KeyDown) {
                            when {
                                key == SoftKey.Options -> menuOpen = !menuOpen
                                menuOpen -> menuOpen = false
                                else -> onExit()
                            }
                        }
                        true
                    },
                ) {
                    Column(modifier = Modifier.fillMaxSize()) {
                        Text(
                            text = stringResource(R.string.app_name),
                            modifier = Modifier.fillMaxWidth().background(MaterialTheme.colorScheme.primary).padding(8.dp),
                            color = MaterialTheme.colorScheme.onPrimary,
                            fontWeight = FontWeight.Medium,
                        )
                        Column(modifier = Modifier.weight(1f).verticalScroll(rememberScrollState())) {
                            items.forEachIndexed { index, item ->
                                // While the menu is open, the list can't take the focus.
                                KeypadItem(item, enabled = !menuOpen, modifier = if (index == 0) Modifier.focusRequester(firstItem) else Modifier) {
                                    chosen = item
                                }
                            }
                            Text(text = picked(chosen), modifier = Modifier.padding(8.dp))
                        }
                        Row(modifier = Modifier.fillMaxWidth().background(MaterialTheme.colorScheme.surfaceVariant).padding(horizontal = 8.dp, vertical = 2.dp)) {
                            Text("Options", modifier = Modifier.weight(1f), fontWeight = FontWeight.Medium)
                            Text("Back", fontWeight = FontWeight.Medium)
                        }
                    }
                    if (menuOpen) {
                        Column(
                            modifier = Modifier
                                .align(Alignment.BottomCenter)
                                .padding(bottom = 24.dp)
                                .fillMaxWidth()
                                .background(MaterialTheme.colorScheme.surfaceVariant),
                        ) {
                            KeypadItem("Clear", modifier = Modifier.focusRequester(firstOption)) {
                                chosen = null
                                menuOpen = false
                            }
                            KeypadItem("Close menu") { menuOpen = false }
                        }
                    }
                }
            }

            /** A row the D-pad can reach, plainly marked while it has the focus; OK picks it. */
            @Composable
            fun KeypadItem(text: String, modifier: Modifier = Modifier, enabled: Boolean = true, onClick: () -> Unit) {
                var focused by remember { mutableStateOf(false) }
                Text(
                    text = text,
                    color = if (focused) MaterialTheme.colorScheme.onPrimary else MaterialTheme.colorScheme.onSurface,
                    modifier = modifier
                        .fillMaxWidth()
                        .onFocusChanged { focused = it.isFocused }
                        .background(if (focused) MaterialTheme.colorScheme.primary else Color.Transparent)
                        .clickable(enabled = enabled, onClick = onClick)
                        .padding(horizontal = 8.dp, vertical = 6.dp),
                )
            }
            """);

        // What the soft keys are, and what the screen says once an item is picked.
        Write(directory, Path.Combine(tests, "SoftKeyTest.kt"), $$"""
            package {{package}}

            import android.view.KeyEvent
            import org.junit.Assert.assertEquals
            import org.junit.Assert.assertNull
            import org.junit.Test

            class SoftKeyTest {
                @Test
                fun theSoftKeysAreOptionsAndBack() {
                    assertEquals(SoftKey.Options, softKey(KeyEvent.KEYCODE_SOFT_LEFT))
                    assertEquals(SoftKey.Options, softKey(KeyEvent.KEYCODE_MENU))
                    assertEquals(SoftKey.Back, softKey(KeyEvent.KEYCODE_SOFT_RIGHT))
                    assertNull(softKey(KeyEvent.KEYCODE_DPAD_CENTER))
                }

                @Test
                fun theStatusSaysWhatWasPicked() {
                    assertEquals("You picked Second item.", picked("Second item"))
                    assertEquals("Up and down to choose, OK to pick.", picked(null))
                }
            }
            """);
        // The same package check as the other kinds; the doc comment also points to a keypad
        // emulator target.
        Write(directory, Path.Combine(deviceTests, "AppTest.kt"), $$"""
            package {{package}}

            import androidx.test.ext.junit.runners.AndroidJUnit4
            import androidx.test.platform.app.InstrumentationRegistry
            import org.junit.Assert.assertEquals
            import org.junit.Test
            import org.junit.runner.RunWith

            /** Runs on a device or emulator (connectedAndroidTest); for a keypad one, Targets › New Android Emulator › Keypad phone. */
            @RunWith(AndroidJUnit4::class)
            class AppTest {
                @Test
                fun usesTheAppsPackage() {
                    val context = InstrumentationRegistry.getInstrumentation().targetContext
                    assertEquals("{{package}}", context.packageName)
                }
            }
            """);

        // As in the other writers, the result file is MainActivity; SoftKeyTest and AppTest are
        // written but not returned.
        return main;
    }

    // Views, Java.
    private static string JavaActivity(string directory, string sources, string tests, string deviceTests,
        string package)
    {
        // The Java activity keeps only view wiring; the greeting text lives in Greeting.of so it
        // can be unit-tested without Android.
        var main = Write(directory, Path.Combine(sources, "MainActivity.java"), $$"""
            package {{package}};

            import android.os.Bundle;
            import android.widget.TextView;

            import androidx.appcompat.app.AppCompatActivity;

            public class MainActivity extends AppCompatActivity {
                @Override
                protected void onCreate(Bundle savedInstanceState) {
                    super.onCreate(savedInstanceState);
                    setContentView(R.layout.activity_main);
                    TextView greeting = findViewById(R.id.greeting);
                    greeting.setText(Greeting.of("Android"));
                }
            }
            """);
        // A final class with a private constructor: just a holder for the static of method.
        Write(directory, Path.Combine(sources, "Greeting.java"), $$"""
            package {{package}};

            /** What the screen says. */
            public final class Greeting {
                private Greeting() {
                }

                public static String of(String name) {
                    return "Hello, " + name + "!";
                }
            }
            """);

        // Checks Greeting.of("Android") against the exact string returned by the Greeting.java
        // written above.
        Write(directory, Path.Combine(tests, "GreetingTest.java"), $$"""
            package {{package}};

            import static org.junit.Assert.assertEquals;

            import org.junit.Test;

            public class GreetingTest {
                @Test
                public void greetsByName() {
                    assertEquals("Hello, Android!", Greeting.of("Android"));
                }
            }
            """);
        // Like the Kotlin AppTest, it compares against the package baked in here, so it depends on
        // applicationId matching it.
        Write(directory, Path.Combine(deviceTests, "AppTest.java"), $$"""
            package {{package}};

            import static org.junit.Assert.assertEquals;

            import android.content.Context;

            import androidx.test.ext.junit.runners.AndroidJUnit4;
            import androidx.test.platform.app.InstrumentationRegistry;

            import org.junit.Test;
            import org.junit.runner.RunWith;

            /** Runs on a device or emulator (connectedAndroidTest). */
            @RunWith(AndroidJUnit4.class)
            public class AppTest {
                @Test
                public void usesTheAppsPackage() {
                    Context context = InstrumentationRegistry.getInstrumentation().getTargetContext();
                    assertEquals("{{package}}", context.getPackageName());
                }
            }
            """);

        // Returns MainActivity.java rather than Greeting.java as the file the result names.
        return main;
    }

    /// <summary>
    /// Writes one file under directory and returns its full path. Missing parent folders are
    /// created and an existing file is overwritten. Every line ending becomes "\n" and the text
    /// ends in exactly one newline, e.g. "a\r\nb\n\n" is written as "a\nb\n".
    /// </summary>
    private static string Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // new UTF8Encoding(false) writes no byte-order mark, so files such as the XML, TOML and
        // Gradle scripts start directly with their text.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
        return path;
    }
}

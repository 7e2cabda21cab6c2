namespace TordaTia.Plugin.Java;

// The kinds of project template.
internal enum AndroidTemplate { Compose, KotlinViews, JavaViews, Library, KeypadCompose }

// Queries the model of the Gradle build at the given root.
internal delegate Task<string?> GradleModelQuery(string root, CancellationToken cancellationToken);

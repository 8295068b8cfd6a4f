using System.Reflection;
using System.Xml.Linq;

using ControllerMapper.Tests.Localization;
using ControllerMapper.UI.ViewModels;

namespace ControllerMapper.Tests.Views;

/// <summary>
/// XAML bindings are only checked at run time, so this reads each view's markup and follows every
/// binding path through the compiled view model types.
/// </summary>
public sealed class ViewBindingTests
{
    /// <summary>
    /// View model types and the types named by x:Type are all looked up in this assembly.
    /// </summary>
    private static readonly Assembly App = typeof(MappingsViewModel).Assembly;

    // Properties whose bindings are two-way unless told otherwise, so their source needs a public setter.
    private static readonly HashSet<string> TwoWayByDefault = ["IsChecked", "SelectedItem", "SelectedValue", "Value", "IsExpanded", "IsSelected"];

    [Theory]
    [InlineData("DashboardView.xaml", "DashboardViewModel")]
    [InlineData("ControllerView.xaml", "ControllerViewModel")]
    [InlineData("InputTesterView.xaml", "InputTesterViewModel")]
    [InlineData("AutoActivationView.xaml", "AutoActivationViewModel")]
    [InlineData("ProfilesView.xaml", "ProfilesViewModel")]
    [InlineData("MappingsView.xaml", "MappingsViewModel")]
    [InlineData("ComingSoonView.xaml", "ComingSoonViewModel")]
    [InlineData("../MainWindow.xaml", "MainWindowViewModel")]
    public void EveryBindingPathNamesAPublicPropertyOfItsViewModel(string view, string viewModel)
    {
        Type? root = App.GetType("ControllerMapper.UI.ViewModels." + viewModel);
        Assert.NotNull(root);
        // Reads the XAML source from the repository, not the compiled markup.
        XElement markup = XElement.Load(Path.Combine(LocalizerTests.RepositoryRoot(), "src", "UI", "Views", view));

        List<string> problems = [];
        // The page's own view model is the starting context; there is no item type above the root.
        new Checker(root, problems).Walk(markup, root, itemType: null);

        Assert.True(problems.Count == 0, string.Join(Environment.NewLine, problems));
    }

    /// <summary>
    /// root is the page view model, reached by RelativeSource UserControl paths; problems collects
    /// every failure, so all of them are reported at once.
    /// </summary>
    private sealed class Checker(Type root, List<string> problems)
    {
        /// <summary>
        /// <paramref name="context"/> is the element's DataContext type (null when unknown, which
        /// skips its bindings); <paramref name="itemType"/> is the item type of the nearest items
        /// control, for its item template.
        /// </summary>
        public void Walk(XElement element, Type? context, Type? itemType)
        {
            string name = element.Name.LocalName;
            if (name == "DataTemplate")
            {
                // A template without a DataType takes the item type handed down, which is null
                // outside an ItemTemplate.
                context = element.Attribute("DataType") is { } dataType ? ResolveXType(element, dataType.Value) : itemType;
            }

            if (name == "Binding")
            {
                // An empty Path yields nothing to check.
                Check(element, context, "Path", element.Attribute("Path")?.Value ?? string.Empty);
            }

            // The element's own DataContext binding is read against the outer context; the
            // element's other bindings and its children see the new one.
            if (element.Attribute("DataContext") is { } dataContext)
            {
                // If the DataContext cannot be resolved, the context becomes null, so the bindings
                // below are skipped instead of being reported against the wrong type.
                context = Check(element, context, "DataContext", dataContext.Value) is { } property
                    ? property.PropertyType
                    : null;
            }

            Type? items = itemType;
            foreach (XAttribute attribute in element.Attributes().Where(a => a.Name.LocalName != "DataContext"))
            {
                PropertyInfo? bound = Check(element, context, attribute.Name.LocalName, attribute.Value);
                if (attribute.Name.LocalName == "ItemsSource")
                {
                    // An ItemsSource that cannot be resolved clears the item type, so item paths
                    // below are not checked.
                    items = bound is null ? null : ElementType(bound.PropertyType);
                }
            }

            // These attributes are plain property paths on the item type, not bindings on the
            // context.
            foreach (string memberPath in new[] { "DisplayMemberPath", "SelectedValuePath", "TextSearch.TextPath" })
            {
                if (element.Attribute(memberPath) is { } path && items is not null)
                {
                    Resolve(items, path.Value, element, memberPath);
                }
            }

            foreach (XElement child in element.Elements())
            {
                // Only an ItemTemplate takes the items' type; any other template with no
                // DataType is skipped.
                bool itemTemplate = child.Name.LocalName.EndsWith(".ItemTemplate", StringComparison.Ordinal);
                // Property elements, whose names contain a dot, lose the item type; ordinary child
                // elements keep it.
                Walk(child, context, itemTemplate ? items : child.Name.LocalName.Contains('.') ? null : items);
            }
        }

        private PropertyInfo? Check(XElement element, Type? context, string attribute, string value)
        {
            // A <Binding> element carries its parts as attributes; an attribute value has to be
            // parsed as markup.
            Dictionary<string, string>? binding = element.Name.LocalName == "Binding" && attribute == "Path"
                ? element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)
                : Parse(value);
            // ElementName and Source bind to something other than the DataContext, so they cannot
            // be followed.
            if (binding is null || binding.ContainsKey("ElementName") || binding.ContainsKey("Source"))
            {
                return null;
            }

            string path = binding.GetValueOrDefault("Path", string.Empty);
            if (binding.TryGetValue("RelativeSource", out string? relative))
            {
                // Only the page's own DataContext, reached from inside a template, is followed.
                const string prefix = "DataContext.";
                // Any other RelativeSource is skipped.
                if (!relative.Contains("AncestorType=UserControl") || !path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return null;
                }

                context = root;
                path = path[prefix.Length..];
            }

            // "." binds the context itself, leaving no property to resolve.
            if (context is null || path.Length == 0 || path == ".")
            {
                return null;
            }

            PropertyInfo? property = Resolve(context, path, element, attribute);
            string mode = binding.GetValueOrDefault("Mode", string.Empty);
            // A Setter is excluded because its Value names the setter's target, not a two-way
            // source.
            bool twoWay = mode is "TwoWay" or "OneWayToSource"
                || (mode.Length == 0 && element.Name.LocalName != "Setter" && (TwoWayByDefault.Contains(attribute)
                    || (attribute == "Text" && element.Name.LocalName is "TextBox" or "ComboBox" or "Run")));
            // WPF throws at run time when a two-way binding targets a property with no public
            // setter.
            if (property is not null && twoWay && property.SetMethod is not { IsPublic: true })
            {
                problems.Add($"{element.Name.LocalName}.{attribute}: {context.Name}.{path} has no public setter for a two-way binding");
            }

            return property;
        }

        private PropertyInfo? Resolve(Type type, string path, XElement element, string attribute)
        {
            PropertyInfo? property = null;
            foreach (string segment in path.Split('.'))
            {
                // Attached properties such as "(Grid.Row)" and indexers are not followed, and they
                // are not reported.
                if (segment.Contains('(') || segment.Contains('['))
                {
                    return null;
                }

                if (property is not null)
                {
                    // Nullable properties are unwrapped, so a path can continue into the inner
                    // type.
                    type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                }

                // Bindings reach only public instance properties.
                property = type.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance);
                if (property is null)
                {
                    problems.Add($"{element.Name.LocalName}.{attribute}: {type.Name} has no public property {segment} (path {path})");
                    return null;
                }
            }

            return property;
        }

        private static Dictionary<string, string>? Parse(string value)
        {
            value = value.Trim();
            // Other markup extensions and literal values are not bindings.
            if (!value.StartsWith("{Binding", StringComparison.Ordinal) || !value.EndsWith('}'))
            {
                return null;
            }

            Dictionary<string, string> parts = [];
            foreach (string part in SplitTopLevel(value["{Binding".Length..^1]))
            {
                int equals = part.IndexOf('=');
                int brace = part.IndexOf('{');
                // A part with no '=', or with '=' only inside a nested extension, is the
                // positional path, as in "{Binding Name}".
                if (equals < 0 || (brace >= 0 && brace < equals))
                {
                    parts["Path"] = part;
                }
                else
                {
                    parts[part[..equals].Trim()] = part[(equals + 1)..].Trim();
                }
            }

            return parts;
        }

        private static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0;
            int start = 0;
            // The loop runs one past the end, so the last part is yielded.
            for (int i = 0; i <= text.Length; i++)
            {
                // Commas inside nested extensions do not split, as in "Converter={StaticResource
                // A}, ConverterParameter=1".
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    string part = text[start..i].Trim();
                    if (part.Length > 0)
                    {
                        yield return part;
                    }

                    start = i + 1;
                }
                else if (text[i] == '{')
                {
                    depth++;
                }
                else if (text[i] == '}')
                {
                    depth--;
                }
            }
        }

        private Type? ResolveXType(XElement element, string value)
        {
            // {x:Type prefix:Name}, with the prefix declared as clr-namespace:Some.Namespace.
            string[] name = value.Trim('{', '}').Split(' ', 2)[1].Split(':');
            string clr = element.GetNamespaceOfPrefix(name[0])!.NamespaceName;
            // Everything after the first ';', such as an assembly part, is dropped.
            string ns = clr["clr-namespace:".Length..].Split(';')[0];
            Type? type = App.GetType(ns + "." + name[1]);
            if (type is null)
            {
                problems.Add($"DataTemplate.DataType: {value} is not a type of the app");
            }

            return type;
        }

        /// <summary>
        /// The collection type itself is included so that a property typed as IEnumerable&lt;T&gt;
        /// also yields T.
        /// </summary>
        private static Type? ElementType(Type collection) =>
            collection.GetInterfaces().Append(collection)
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0];
    }
}

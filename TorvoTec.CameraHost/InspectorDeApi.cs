/*
 * Loads the CameraControl.Devices assembly by name and prints a few chosen exported types to the
 * console, each with its declared public instance methods, properties and fields, then its public
 * events, all sorted by name. Simple turns each type into a short readable name.
 */
using System.Reflection;

namespace TorvoTec.CameraHost;

/// <summary>
/// Imprime los miembros públicos de algunas clases de la librería,
/// para saber qué APIs tiene disponibles (flash, vista en vivo, etc.).
/// </summary>
internal static class InspectorDeApi
{
    public static void Volcar()
    {
        // If the assembly cannot be loaded, the exception goes to the caller; nothing here catches
        // it.
        var ensamblado = Assembly.Load("CameraControl.Devices");

        // Solo las que nos interesan de entrada; el volcado completo es ruido.
        string[] buscados = ["ICameraDevice", "LiveViewData", "CameraDeviceManager",
            "PhotoCapturedEventArgs", "PropertyValue`1"];

        // Matching is on Name, so a generic type is only found by its name with the arity suffix,
        // as in "PropertyValue`1".
        foreach (var tipo in ensamblado.GetExportedTypes()
                                       .Where(t => buscados.Contains(t.Name))
                                       .OrderBy(t => t.Name))
        {
            Console.WriteLine("### " + tipo.FullName);

            // Dropping special-name methods hides property accessors and event add/remove methods,
            // which appear in their own lists below.
            foreach (var m in tipo.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                  .Where(m => !m.IsSpecialName)
                                  .OrderBy(m => m.Name))
            {
                var parametros = string.Join(", ", m.GetParameters()
                    .Select(p => $"{Simple(p.ParameterType)} {p.Name}"));
                Console.WriteLine($"  M {Simple(m.ReturnType)} {m.Name}({parametros})");
            }

            foreach (var p in tipo.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                  .OrderBy(p => p.Name))
            {
                Console.WriteLine($"  P {Simple(p.PropertyType)} {p.Name}");
            }

            foreach (var f in tipo.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                  .OrderBy(f => f.Name))
            {
                Console.WriteLine($"  F {Simple(f.FieldType)} {f.Name}");
            }

            // Without DeclaredOnly, inherited events are listed too, unlike the other three lists.
            foreach (var e in tipo.GetEvents(BindingFlags.Public | BindingFlags.Instance)
                                  .OrderBy(e => e.Name))
            {
                Console.WriteLine($"  E {e.Name}");
            }

            Console.WriteLine();
        }
    }

    private static string Simple(Type t)
    {
        if (!t.IsGenericType) return t.Name;
        // Dictionary`2  →  Dictionary<A,B>
        var nombre = t.Name.Split('`')[0];
        // Recursion handles nested generics: Dictionary<string, List<int>> prints as
        // Dictionary<String,List<Int32>>.
        var args = string.Join(",", t.GetGenericArguments().Select(Simple));
        return $"{nombre}<{args}>";
    }
}

/*
 * Registers AutoCAD commands that open two modeless tool windows and write three diagnostic text
 * reports to the desktop by reflecting over Autodesk assemblies already loaded in the process. The
 * window commands keep one live instance each in static fields and reuse it until it is disposed.
 * The text-explode tool can hide a calling form and show it again when the tool closes. Each
 * report command gets the active document's editor, builds a timestamped path, writes its
 * sections, prints the path and opens the file in Notepad. Any exception is echoed to the command
 * line instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Gis.Map;
using Autodesk.Gis.Map.Project;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using LicenseManager = _valmeTia.Class6;

namespace _valmeTia
{
    /// <summary>
    /// Command methods are instance members, but all window state lives in static fields, so every
    /// instance of this class works with the same open windows.
    /// </summary>
    public class CoordinateSystem1E1Commands
    {
        /// <summary>
        /// Holds the single coordinate system manager window; null or disposed means the next 1E1CS
        /// run creates a fresh one, and 1E1_TEXT_EXPLODE reads it as a candidate return form.
        /// </summary>
        private static FrmCoordinateSystem1E1 form;

        /// <summary>
        /// Set back to null by the window's FormClosed handler, so a closed tool is never reused.
        /// </summary>
        private static Txt2GeomUI textExplodeForm;

        /// <summary>
        /// Holds the form hidden while the text tool is open; it is cleared as soon as it is
        /// restored, so it is shown again at most once.
        /// </summary>
        private static Form textExplodeReturnForm;

        /// <summary>
        /// Hides a live returnForm and remembers it; a null or disposed returnForm leaves any
        /// earlier remembered form in place. It then either creates the tool window or brings the
        /// existing one forward.
        /// </summary>
        public static void OpenTextExplodeTool(Form returnForm = null)
        {
            if (returnForm != null
                && !returnForm.IsDisposed)
            {
                textExplodeReturnForm = returnForm;

                if (returnForm.Visible)
                {
                    returnForm.Hide();
                }
            }

            // A disposed window counts as absent, so a window closed by any route leads to
            // creating a new instance here.
            if (textExplodeForm == null
                || textExplodeForm.IsDisposed)
            {
                textExplodeForm = new Txt2GeomUI();

                // The handler is attached before the window is shown, so every close clears the
                // field and restores the hidden caller.
                textExplodeForm.FormClosed += (sender, a) =>
                {
                    // Clearing the field first means a reopen triggered from the restored form
                    // takes the creation branch.
                    textExplodeForm = null;

                    RestoreTextExplodeReturnForm();
                };

                // ShowModelessDialog returns at once, so this method never waits for the tool to
                // close.
                Application.ShowModelessDialog(textExplodeForm);
            }
            else
            {
                // When the window already exists, it is un-minimised, shown if hidden, then raised
                // and focused, so a repeated call never opens a second copy.
                if (textExplodeForm.WindowState == FormWindowState.Minimized)
                {
                    textExplodeForm.WindowState = FormWindowState.Normal;
                }

                if (!textExplodeForm.Visible)
                {
                    textExplodeForm.Show();
                }

                textExplodeForm.BringToFront();

                textExplodeForm.Activate();
            }
        }

        /// <summary>
        /// Reads the remembered form and clears the field before any checks, so a later close
        /// cannot restore the same form twice. A null or disposed form ends the method with nothing
        /// shown.
        /// </summary>
        private static void RestoreTextExplodeReturnForm()
        {
            Form returnForm = textExplodeReturnForm;

            textExplodeReturnForm = null;

            if (returnForm == null
                || returnForm.IsDisposed)
            {
                return;
            }

            // A minimised window is set back to Normal before it is activated; otherwise it would
            // stay on the taskbar.
            if (returnForm.WindowState == FormWindowState.Minimized)
            {
                returnForm.WindowState = FormWindowState.Normal;
            }

            if (!returnForm.Visible)
            {
                returnForm.Show();
            }

            returnForm.BringToFront();

            returnForm.Activate();
        }


        /// <summary>
        /// Passes the manager window as the return form only when it exists, is not disposed and is
        /// visible. A hidden or closed manager is not shown again when the tool closes.
        /// </summary>
        [CommandMethod("1E1_TEXT_EXPLODE")]
        public void OpenTextExplodeCommand()
        {
            Form returnForm = form != null && !form.IsDisposed && form.Visible
                ? form : null;

            OpenTextExplodeTool(returnForm);
        }


        /// <summary>
        /// Hands OpenIfLicensed the key 0 and a delegate. The delegate returns the manager window
        /// whether it creates it or reuses it.
        /// </summary>
        [CommandMethod("1E1CS")]
        public void OpenCoordinateSystemManager()
        {
            LicenseManager.OpenIfLicensed<FrmCoordinateSystem1E1>(
                0,
                delegate
                {
                    // A first run, or a run after the window was closed and disposed, creates and
                    // shows a new modeless window and returns it at once.
                    if (form == null || form.IsDisposed)
                    {
                        form = new FrmCoordinateSystem1E1();
                        Application.ShowModelessDialog(form);
                        return form;
                    }

                    // An existing window is restored from minimised, raised and focused, not
                    // recreated.
                    if (form.WindowState == FormWindowState.Minimized)
                    {
                        form.WindowState = FormWindowState.Normal;
                    }

                    form.BringToFront();
                    form.Activate();

                    return form;
                });
        }

        /// <summary>
        /// Writes a report of the Map application object, the active project and every type whose
        /// name matches a keyword in Autodesk or Map assemblies. It ends early when no drawing is
        /// active, because the editor is needed for output.
        /// </summary>
        [CommandMethod("1E1CSINFO")]
        public void CoordinateSystemApiInfo()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            Editor editor = document.Editor;

            // The file name carries the time to the second, so a run at 14:05:09 ends in _140509.
            // A second run within the same second overwrites the first file, because the writer is
            // opened with append set to false.
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            string reportPath = Path.Combine(desktopPath,
                "1E1CSINFO_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                + ".txt");

            try
            {
                // Either the Map application or its active project may be null. Each case is
                // written into the report as NULL, so the report is still produced.
                MapApplication mapApplication = HostMapApplicationServices.Application;

                ProjectModel activeProject =
                    mapApplication == null ? null : mapApplication.ActiveProject;

                // UTF8Encoding(false) writes UTF-8 without a byte order mark. The using block
                // closes the file before Notepad is started below, so Notepad sees the full
                // content.
                using (StreamWriter writer =
                    new StreamWriter(reportPath, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine("============================================================");
                    writer.WriteLine("1E1 COORDINATE SYSTEM API INFORMATION");
                    writer.WriteLine("============================================================");
                    writer.WriteLine();

                    writer.WriteLine("DATE = " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    // The null-conditional turns a missing version into an empty string, so the
                    // line is still written.
                    writer.WriteLine("AUTOCAD VERSION = "
                        + Application.Version?.ToString());

                    writer.WriteLine();
                    writer.WriteLine("============================================================");

                    writer.WriteLine("MAP APPLICATION");
                    writer.WriteLine("============================================================");

                    if (mapApplication == null)
                    {
                        writer.WriteLine("MapApplication = NULL");
                    }
                    else
                    {
                        writer.WriteLine("TYPE = "
                            + mapApplication.GetType().FullName);

                        writer.WriteLine("ASSEMBLY = "
                            + mapApplication.GetType().Assembly.FullName);

                        DumpPublicMembers(writer, mapApplication.GetType());
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("ACTIVE PROJECT");
                    writer.WriteLine("============================================================");

                    if (activeProject == null)
                    {
                        writer.WriteLine("ProjectModel = NULL");
                    }
                    else
                    {
                        writer.WriteLine("TYPE = "
                            + activeProject.GetType().FullName);

                        // The projection is read in its own try. A getter that throws writes an
                        // error line, and the rest of the report continues.
                        try
                        {
                            writer.WriteLine("ACTIVE PROJECT PROJECTION = "
                                + activeProject.Projection);
                        }
                        catch (Exception projectionException)
                        {
                            writer.WriteLine("ACTIVE PROJECT PROJECTION ERROR = "
                                + projectionException.Message);
                        }

                        DumpPublicMembers(writer, activeProject.GetType());
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("COORDINATE SYSTEM RELATED TYPES");
                    writer.WriteLine("============================================================");

                    // Keeps loaded assemblies whose simple name contains Autodesk, AcMap or
                    // ManagedMap in any letter case, such as a name containing acmap. Blank names
                    // are dropped. The list is sorted by name so reports from different runs line
                    // up.
                    Assembly[] assemblies = AppDomain.CurrentDomain
                        .GetAssemblies()
                        .Where(assembly =>
                        {
                            string assemblyName = assembly.GetName().Name;

                            if (string.IsNullOrWhiteSpace(assemblyName))
                            {
                                return false;
                            }

                            return assemblyName.IndexOf(
                                "Autodesk",
                                StringComparison.OrdinalIgnoreCase) >= 0

                                || assemblyName.IndexOf(
                                "AcMap",
                                StringComparison.OrdinalIgnoreCase) >= 0

                                || assemblyName.IndexOf(
                                "ManagedMap",
                                StringComparison.OrdinalIgnoreCase) >= 0;
                        })
                        .OrderBy(assembly => assembly.GetName().Name)
                        .ToArray();

                    foreach (Assembly assembly in assemblies)
                    {
                        // Types that fail to load are skipped through GetLoadableTypes. Only names
                        // that pass the keyword filter are kept, and an assembly with no match
                        // gets no heading at all.
                        Type[] types = GetLoadableTypes(assembly)
                            .Where(type => type != null
                                && IsCoordinateSystemRelatedName(type.FullName))
                            .OrderBy(type => type.FullName)
                            .ToArray();

                        if (types.Length == 0)
                        {
                            continue;
                        }

                        writer.WriteLine();
                        writer.WriteLine("############################################################");
                        writer.WriteLine("ASSEMBLY = " + assembly.FullName);
                        writer.WriteLine("############################################################");

                        foreach (Type type in types)
                        {
                            writer.WriteLine();
                            writer.WriteLine("------------------------------------------------------------");
                            writer.WriteLine("TYPE = " + type.FullName);
                            writer.WriteLine("------------------------------------------------------------");

                            DumpPublicMembers(writer, type);
                        }
                    }
                }

                // These messages run only after the using block has closed the file without error.
                editor.WriteMessage("\n[1E1CSINFO] Rapor oluşturuldu:");
                editor.WriteMessage("\n" + reportPath);

                // UseShellExecute starts Notepad as a separate process. The path is quoted so
                // spaces in the desktop folder do not split the argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = "\"" + reportPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                // Any failure, from reflection, file access or starting Notepad, is shown with its
                // full stack text; a file already begun may stay on disk partly written.
                editor.WriteMessage("\n[1E1CSINFO] HATA:");
                editor.WriteMessage("\n" + exception.ToString());
            }
        }


        /// <summary>
        /// Reflects on the runtime object returned by the coordinate system factory and lists its
        /// interfaces, all properties, methods and fields, plus every type in the factory and API
        /// assemblies.
        /// </summary>
        [CommandMethod("1E1CSINFO2")]
        public void CoordinateSystemRuntimeInfo()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            Editor editor = document.Editor;

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            string reportPath = Path.Combine(desktopPath, "1E1CSINFO2_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");

            try
            {
                // Only assemblies already loaded are searched; the factory assembly is never
                // loaded here. If it is absent, the exception goes straight to the catch block
                // below.
                Assembly csFactoryAssembly = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .FirstOrDefault(x => string.Equals(
                        x.GetName().Name,
                        "Autodesk.Map.IM.CoordinateSystem.Factory",
                        StringComparison.OrdinalIgnoreCase));

                if (csFactoryAssembly == null)
                {
                    throw new Exception("Coordinate System Factory assembly bulunamadı.");
                }

                // With throwOnError true, a missing factory type throws instead of returning null,
                // so no null check follows.
                Type factoryType = csFactoryAssembly.GetType(
                    "Autodesk.Map.IM.CoordinateSystem.Factory.CoordinateSystemFactory", true);              

                // Takes the first parameterless method named CoordinateSystems of any visibility.
                // It may be static or instance, and the match is case-sensitive.
                MethodInfo coordinateSystemsMethod = factoryType
                    .GetMethods(BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.Public
                        | BindingFlags.NonPublic)
                    .FirstOrDefault(method => string.Equals(method.Name, "CoordinateSystems", StringComparison.Ordinal)
                        && method.GetParameters().Length == 0);

                if (coordinateSystemsMethod == null)
                {
                    throw new Exception("CoordinateSystems metodu bulunamadı.");
                }

                object factoryInstance = null;

                // An instance is made only when the method needs one. The true argument allows a
                // non-public parameterless constructor.
                if (!coordinateSystemsMethod.IsStatic)
                {
                    factoryInstance = Activator.CreateInstance(factoryType, true);
                }

                // Invoke receives null as the target for a static method and null for the empty
                // argument list.
                object coordinateSystemsValue = coordinateSystemsMethod.Invoke(factoryInstance, null);

                if (coordinateSystemsValue == null)
                {
                    throw new Exception("CoordinateSystems nesnesi NULL döndü.");
                }

                Type coordinateSystemsRuntimeType = coordinateSystemsValue.GetType();

                using (StreamWriter writer = new StreamWriter(reportPath, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine("============================================================");
                    writer.WriteLine("1E1 COORDINATE SYSTEM RUNTIME INFORMATION");
                    writer.WriteLine("============================================================");
                    writer.WriteLine();

                    writer.WriteLine("FACTORY TYPE = " + factoryType.FullName);
                    writer.WriteLine("COORDINATESYSTEMS METHOD IS STATIC = " + coordinateSystemsMethod.IsStatic);
                    writer.WriteLine("COORDINATESYSTEMS METHOD IS PUBLIC = " + coordinateSystemsMethod.IsPublic);
                    writer.WriteLine();

                    writer.WriteLine("RUNTIME TYPE = " + coordinateSystemsRuntimeType.FullName);
                    writer.WriteLine("ASSEMBLY = " + coordinateSystemsRuntimeType.Assembly.FullName);
                    // BaseType is null for interfaces and for System.Object, hence the
                    // placeholder.
                    writer.WriteLine("BASE TYPE = " + (coordinateSystemsRuntimeType.BaseType == null ? "<NULL>" : coordinateSystemsRuntimeType.BaseType.FullName));
                    writer.WriteLine();

                    writer.WriteLine("============================================================");
                    writer.WriteLine("INTERFACES");
                    writer.WriteLine("============================================================");

                    foreach (Type interfaceType in coordinateSystemsRuntimeType
                        .GetInterfaces()
                        .OrderBy(x => x.FullName))
                    {
                        writer.WriteLine(interfaceType.FullName);
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("ALL PROPERTIES");
                    writer.WriteLine("============================================================");

                    // FlattenHierarchy adds inherited static members to the declared and inherited
                    // instance members that the other flags already return.
                    PropertyInfo[] properties = coordinateSystemsRuntimeType.GetProperties(BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.FlattenHierarchy);

                    foreach (PropertyInfo property in properties.OrderBy(x => x.Name))
                    {
                        // GetGetMethod(true) also returns a non-public accessor, so IsPublic is
                        // checked separately. A property with only a private setter prints
                        // PUBLIC_SET=False.
                        writer.WriteLine(
                            property.PropertyType.FullName + " "
                            + property.Name
                            + " | PUBLIC_GET=" + (property.GetGetMethod(true) != null && property.GetGetMethod(true).IsPublic)
                            + " | PUBLIC_SET=" + (property.GetSetMethod(true) != null && property.GetSetMethod(true).IsPublic));
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("ALL METHODS");
                    writer.WriteLine("============================================================");

                    MethodInfo[] methods = coordinateSystemsRuntimeType.GetMethods(BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.FlattenHierarchy);

                    foreach (MethodInfo method in methods.OrderBy(x => x.Name))
                    {
                        // Parameters are written as full type name and name, for example a single
                        // int called count prints as System.Int32 count.
                        string parameters = string.Join(
                            ", ",
                            method.GetParameters()
                                .Select(x => x.ParameterType.FullName + " " + x.Name)
                                .ToArray());

                        writer.WriteLine(
                            (method.IsPublic ? "PUBLIC " : "NONPUBLIC ")
                            + method.ReturnType.FullName + " "
                            + method.Name
                            + "(" + parameters + ")");
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("ALL FIELDS");
                    writer.WriteLine("============================================================");

                    FieldInfo[] fields = coordinateSystemsRuntimeType.GetFields(
                        BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.FlattenHierarchy);

                    foreach (FieldInfo field in fields.OrderBy(x => x.Name))
                    {
                        writer.WriteLine(
                            (field.IsPublic ? "PUBLIC " : "NONPUBLIC ")
                            + field.FieldType.FullName + " "
                            + field.Name);
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("COORDINATE SYSTEM ASSEMBLY ALL TYPES");
                    writer.WriteLine("============================================================");

                    // The API assembly may not be loaded. It is kept as null in the array and
                    // filtered out in the loop below.
                    Assembly coordinateSystemBaseAssembly = AppDomain.CurrentDomain
                        .GetAssemblies()
                        .FirstOrDefault(x => string.Equals(
                            x.GetName().Name,
                            "Autodesk.Map.IM.CoordinateSystem.API",
                            StringComparison.OrdinalIgnoreCase));

                    Assembly[] assemblies = new Assembly[]
                    {
                        csFactoryAssembly,
                        coordinateSystemBaseAssembly
                    };

                    foreach (Assembly assembly in assemblies.Where(x => x != null))
                    {
                        writer.WriteLine();
                        writer.WriteLine("ASSEMBLY = " + assembly.FullName);

                        // Unlike the first report, no keyword filter is applied here; every
                        // loadable type is listed, sorted by full name.
                        foreach (Type type in GetLoadableTypes(assembly).OrderBy(x => x.FullName))
                        {
                            writer.WriteLine("TYPE = " + type.FullName);
                        }
                    }
                }

                editor.WriteMessage("\n[1E1CSINFO2] Rapor oluşturuldu:");
                editor.WriteMessage("\n" + reportPath);

                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = "\"" + reportPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                editor.WriteMessage("\n[1E1CSINFO2] HATA:");
                editor.WriteMessage("\n" + exception.ToString());
            }
        }


        /// <summary>
        /// Enumerates the coordinate system collection from the factory, groups the entries by
        /// category and writes counts, then each entry's name, description and the start of its
        /// WKT.
        /// </summary>
        [CommandMethod("1E1CSCAT")]
        public void CoordinateSystemCategoryInfo()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            Editor editor = document.Editor;

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            string reportPath = Path.Combine(desktopPath, "1E1CSCAT_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");

            try
            {
                // The factory lookup repeats the steps of 1E1CSINFO2: the assembly must already be
                // loaded, and the method is found by name with no parameters.
                Assembly csFactoryAssembly = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .FirstOrDefault(assembly => string.Equals(
                        assembly.GetName().Name,
                        "Autodesk.Map.IM.CoordinateSystem.Factory",
                        StringComparison.OrdinalIgnoreCase));

                if (csFactoryAssembly == null)
                {
                    throw new Exception("Coordinate System Factory assembly bulunamadı.");
                }

                Type factoryType = csFactoryAssembly.GetType("Autodesk.Map.IM.CoordinateSystem.Factory.CoordinateSystemFactory", true);

                MethodInfo coordinateSystemsMethod = factoryType
                    .GetMethods(BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.Public
                        | BindingFlags.NonPublic)
                    .FirstOrDefault(method => string.Equals(
                            method.Name,
                            "CoordinateSystems",
                            StringComparison.Ordinal)
                        && method.GetParameters().Length == 0);

                if (coordinateSystemsMethod == null)
                {
                    throw new Exception("CoordinateSystems metodu bulunamadı.");
                }

                object factoryInstance = null;

                if (!coordinateSystemsMethod.IsStatic)
                {
                    factoryInstance = Activator.CreateInstance(factoryType, true);
                }

                object coordinateSystemsValue = coordinateSystemsMethod.Invoke(factoryInstance, null);

                // The returned object must be enumerable; a null return also fails this cast and
                // reaches the same exception.
                IEnumerable coordinateSystemsEnumerable = coordinateSystemsValue as IEnumerable;

                if (coordinateSystemsEnumerable == null)
                {
                    throw new Exception("CoordinateSystems nesnesi IEnumerable değil.");
                }

                List<CoordinateSystemLibraryItem> libraryItems =
                    new List<CoordinateSystemLibraryItem>();

                // Null elements are skipped. Each remaining element is read by property name on
                // its own runtime type, so elements of different classes still work.
                foreach (object coordinateSystem in coordinateSystemsEnumerable)
                {
                    if (coordinateSystem == null)
                    {
                        continue;
                    }

                    Type runtimeType = coordinateSystem.GetType();

                    CoordinateSystemLibraryItem item =
                        new CoordinateSystemLibraryItem();

                    item.Name = ReadStringProperty(
                        coordinateSystem,
                        runtimeType,
                        "Name");

                    item.CategoryName = ReadStringProperty(
                        coordinateSystem,
                        runtimeType,
                        "CategoryName");

                    item.Description = ReadStringProperty(
                        coordinateSystem,
                        runtimeType,
                        "Description");

                    // The property is looked up as WKT in upper case. An element without it gets
                    // an empty Wkt, which prints as an empty WKT START line.
                    item.Wkt = ReadStringProperty(
                        coordinateSystem,
                        runtimeType,
                        "WKT");

                    libraryItems.Add(item);
                }

                // Blank or whitespace categories share the key <EMPTY>. Grouping uses the default
                // case-sensitive comparison while sorting ignores case, so Projected and projected
                // form two groups placed next to each other.
                List<IGrouping<string, CoordinateSystemLibraryItem>> categoryGroups =
                    libraryItems
                        .GroupBy(
                            system => string.IsNullOrWhiteSpace(system.CategoryName)
                                ? "<EMPTY>"
                                : system.CategoryName)
                        .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                using (StreamWriter writer = new StreamWriter(reportPath, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine("============================================================");
                    writer.WriteLine("1E1 COORDINATE SYSTEM CATEGORY REPORT");
                    writer.WriteLine("============================================================");
                    writer.WriteLine();

                    // Both counts come from the lists built above, so they match the sections that
                    // follow.
                    writer.WriteLine("TOTAL COORDINATE SYSTEM COUNT = "
                        + libraryItems.Count);

                    writer.WriteLine("TOTAL CATEGORY COUNT = "
                        + categoryGroups.Count);

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("CATEGORY SUMMARY");
                    writer.WriteLine("============================================================");

                    foreach (IGrouping<string, CoordinateSystemLibraryItem> group
                        in categoryGroups)
                    {
                        writer.WriteLine(
                            group.Key
                            + " | COUNT = "
                            + group.Count());
                    }

                    writer.WriteLine();
                    writer.WriteLine("============================================================");
                    writer.WriteLine("CATEGORY DETAILS");
                    writer.WriteLine("============================================================");

                    foreach (IGrouping<string, CoordinateSystemLibraryItem> group
                        in categoryGroups)
                    {
                        writer.WriteLine();
                        writer.WriteLine("############################################################");
                        writer.WriteLine("CATEGORY = " + group.Key);
                        writer.WriteLine("COUNT = " + group.Count());
                        writer.WriteLine("############################################################");

                        // Entries within a category are sorted by name, ignoring case.
                        foreach (CoordinateSystemLibraryItem item
                            in group.OrderBy(
                                x => x.Name,
                                StringComparer.OrdinalIgnoreCase))
                        {
                            writer.WriteLine();
                            writer.WriteLine("NAME = " + item.Name);
                            writer.WriteLine("DESCRIPTION = " + item.Description);

                            // Only the first 200 characters of the WKT are written, on a single
                            // line.
                            writer.WriteLine("WKT START = "
                                + GetShortText(item.Wkt, 200));
                        }
                    }
                }

                // The collection is disposed only after the report is complete and only if it
                // implements IDisposable.
                if (coordinateSystemsValue is IDisposable disposableValue)
                {
                    disposableValue.Dispose();
                }

                // The summary uses the same counts as the report header.
                editor.WriteMessage("\n[1E1CSCAT] "
                    + libraryItems.Count
                    + " koordinat sistemi, "
                    + categoryGroups.Count
                    + " kategori bulundu.");

                editor.WriteMessage("\n[1E1CSCAT] Rapor:");
                editor.WriteMessage("\n" + reportPath);

                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = "\"" + reportPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                editor.WriteMessage("\n[1E1CSCAT] HATA:");
                editor.WriteMessage("\n" + exception.ToString());
            }
        }


        /// <summary>
        /// Looks up a public instance property by exact name and returns its ToString text. A
        /// missing property, a null value or any exception in the lookup or the getter returns an
        /// empty string, so one bad entry never stops the category loop.
        /// </summary>
        private static string ReadStringProperty(object instance, Type instanceType, string propertyName)
        {
            try
            {
                PropertyInfo property = instanceType.GetProperty(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public);

                if (property == null)
                {
                    return string.Empty;
                }

                object value = property.GetValue(instance, null);

                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Null, empty or whitespace text gives an empty string. CR and LF become spaces, so a CRLF
        /// pair turns into two spaces before trimming. Text still longer than maximumLength is cut
        /// and given three dots, so 250 characters with a limit of 200 yields 203.
        /// </summary>
        private static string GetShortText(string text, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            text = text.Replace("\r", " ").Replace("\n", " ").Trim();

            if (text.Length <= maximumLength)
            {
                return text;
            }

            return text.Substring(0, maximumLength) + "...";
        }


        /// <summary>
        /// Returns the types of an assembly even when some of them cannot be loaded. A partial load
        /// returns only the types that did load; any other failure returns an empty array, so
        /// callers can always enumerate the result.
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // ReflectionTypeLoadException.Types holds null where a type failed to load, so
                // those slots are removed.
                return exception.Types
                    .Where(type => type != null)
                    .ToArray();
            }
            catch
            {
                return new Type[0];
            }
        }


        /// <summary>
        /// Returns true when the name contains any of the keywords below, ignoring case, so a type
        /// named My.SpatialReferenceInfo matches. A blank name returns false.
        /// </summary>
        private static bool IsCoordinateSystemRelatedName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Matching is by substring, so broad words such as Library or Catalog also match types
            // unrelated to coordinates.
            string[] keywords = new string[]
            {
                "Coordinate",
                "Projection",
                "Datum",
                "Ellipsoid",
                "Catalog",
                "Library",
                "CsMap",
                "SpatialReference"
            };

            foreach (string keyword in keywords)
            {
                if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the properties and methods that the type itself declares, public only, both
        /// instance and static. DeclaredOnly excludes inherited members, so base classes such as
        /// System.Object add no lines. Types use their short Name, not FullName.
        /// </summary>
        private static void DumpPublicMembers(StreamWriter writer, Type type)
        {
            BindingFlags bindingFlags = BindingFlags.Public
                | BindingFlags.Instance
                | BindingFlags.Static
                | BindingFlags.DeclaredOnly;

            PropertyInfo[] properties;

            // A reflection failure here yields an empty array, so one bad type prints nothing
            // rather than ending the whole report.
            try
            {
                properties = type.GetProperties(bindingFlags);
            }
            catch
            {
                properties = new PropertyInfo[0];
            }

            if (properties.Length > 0)
            {
                // Each section heading is written only when the matching array is non-empty.
                writer.WriteLine("  PROPERTIES:");

                foreach (PropertyInfo property in properties.OrderBy(x => x.Name))
                {
                    // GET and SET show only that an accessor exists, whatever its visibility.
                    writer.WriteLine(
                        "    "
                        + property.PropertyType.Name
                        + " "
                        + property.Name
                        + (property.CanRead ? " GET" : "")
                        + (property.CanWrite ? " SET" : ""));
                }
            }

            MethodInfo[] methods;

            try
            {
                methods = type.GetMethods(bindingFlags);
            }
            catch
            {
                methods = new MethodInfo[0];
            }

            // The heading depends on the unfiltered array, so a type whose only methods are
            // property accessors gets a METHODS heading with no lines under it.
            if (methods.Length > 0)
            {
                writer.WriteLine("  METHODS:");

                // Special-name methods such as get_ and set_ accessors and operators are left out,
                // so properties are not listed a second time as methods.
                foreach (MethodInfo method in methods
                    .Where(method => !method.IsSpecialName)
                    .OrderBy(method => method.Name))
                {
                    string parameters = string.Join(
                        ", ",
                        method.GetParameters()
                            .Select(parameter =>
                                parameter.ParameterType.Name
                                + " "
                                + parameter.Name)
                            .ToArray());

                    writer.WriteLine(
                        "    "
                        + method.ReturnType.Name
                        + " "
                        + method.Name
                        + "(" + parameters + ")");
                }
            }
        }
    }
}

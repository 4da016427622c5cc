/*
 * Builds a bug-report package for a mesh split case. The user picks one target mesh, then one or
 * more curve or mesh splitters, then optional meshes of the expected result. Copies of these go
 * into a new, separate 3dm model on three layers. The model's notes hold Rhino version details and
 * the area of each expected mesh. The model and an 800x600 JPEG of the active view are saved to
 * the desktop, and a final dialog depends on the license organization.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Size = System.Drawing.Size;
using Clipboard = Eto.Forms.Clipboard;

namespace MeshCommands
{
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.None)]
    public class MeshSplitReportCommand : Rhino.Commands.Command
    {
        public MeshSplitReportCommand()
        {
            // Each construction stores itself here, so Instance refers to the most recently
            // created command object.
            Instance = this;
        }

        public static MeshSplitReportCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => Rhino.UI.LOC.COMMANDNAME("MeshSplitReport");

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The header holds placeholders that the next three Replace calls fill with the
            // version, revision and license user.
            var sb = new StringBuilder("MEASURED SPLITS\n\n#Rhino version: {@version}\n#Rhino commit: {@commit}\n#Author: {@author}\n#other comments can be added here\n\n");
            sb.Replace("{@version}", RhinoApp.Version.ToString(4));
            sb.Replace("{@commit}", RhinoApp.VersionControlRevision);
            sb.Replace("{@author}", RhinoApp.LicenseUserName);
            var get_object = new GetObject();
            get_object.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            get_object.SetCommandPrompt("Select one mesh to get split to report: ");
            // A mesh that is already selected when the command starts is accepted without
            // prompting.
            get_object.EnablePreSelect(true, true);
            if (get_object.Get() != Rhino.Input.GetResult.Object)
                return Rhino.Commands.Result.Cancel;
            var get_splitters = new GetObject();
            get_splitters.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Mesh;
            get_splitters.SetCommandPrompt("Select meshes or curves as splitter to report: ");
            // Only objects picked at this prompt count as splitters.
            get_splitters.DisablePreSelect();
            // GetMultiple(1, 0) requires at least one object and sets no upper limit.
            if (get_splitters.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
                return Rhino.Commands.Result.Cancel;
            var get_expected = new GetObject();
            get_expected.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            get_expected.SetCommandPrompt("Select expected results (optional): ");
            get_expected.DisablePreSelect();
            // The result is not checked, so this step can be skipped without cancelling the
            // command.
            get_expected.GetMultiple(1, 0);
            var file = new File3dm();
            // AddLayer returns layer indices. A holds the target mesh, B the splitters and C the
            // expected meshes.
            var layerA = file.AllLayers.AddLayer("A", Color.Magenta);
            var layerB = file.AllLayers.AddLayer("B", Color.Aqua);
            var layerC = file.AllLayers.AddLayer("C", Color.DarkGreen);
            // The expected-result layer starts hidden, so the saved model first shows only the
            // input.
            file.AllLayers.FindIndex(layerC).IsVisible = false;
            // One attributes object is reused, and its LayerIndex is changed before each group of
            // objects is added.
            var attributes = new ObjectAttributes();
            attributes.LayerIndex = layerA;
            file.Objects.AddMesh((Mesh)get_object.Object(0).Object().Geometry, attributes);
            attributes.LayerIndex = layerB;
            var splitters = get_splitters.Objects();
            for (int i = 0; i < splitters.Length; i++)
            {
                var geometry = get_splitters.Object(i).Object().Geometry;
                // The splitter filter allows only curves and meshes, so any non-mesh geometry is
                // cast to Curve.
                if (geometry is Mesh)
                {
                    file.Objects.AddMesh((Mesh)geometry, attributes);
                }
                else
                {
                    file.Objects.AddCurve((Curve)geometry, attributes);
                }
            }
            attributes.LayerIndex = layerC;
            var expected = get_expected.Objects();
            for (int i = 0; i < expected.Length; i++)
            {
                var mesh = (Mesh)get_expected.Object(i).Object().Geometry;
                file.Objects.AddMesh(mesh, attributes);
                var mesh_props = AreaMassProperties.Compute(mesh);
                // Each expected mesh adds one line with its area. Invariant culture keeps '.' as
                // the decimal separator, so an area of 12.5 is written as "12.5".
                sb.AppendLine(mesh_props.Area.ToString(CultureInfo.InvariantCulture));
            }
            // Notes are assigned only after every area line has been appended.
            file.Notes.Notes = sb.ToString();
            file.Notes.IsVisible = true;
            var desktop_path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            file.Write(Path.Combine(desktop_path, "MeshSplitReport.3dm"), new File3dmWriteOptions());
            // The model is disposed once it has been written, and before the screenshot step.
            file.Dispose();
            // The screenshot is taken from the open document's active view, not from the saved
            // model. The using block disposes the bitmap after it is saved.
            using (var bitmap = doc.Views.ActiveView.CaptureToBitmap(new Size(800, 600)))
                bitmap.Save(Path.Combine(desktop_path, "MeshSplitReport.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            // The browser and clipboard path is offered only when the license organization equals
            // this exact string.
            if (RhinoApp.LicenseUserOrganization == "TelteRa")
            {
                var yt_url = "https://tracker.example/youtrack/newIssue?project=RH&summary=MeshSplit%20report%20of%202022-04-19&description=Case%20is%20not%20working.%20Attaching%20image%20and%20file.&c=visible%20to%20Developers&c=Subsystem%20MeshSplit&c=Release%20target%208.x&c=Assignee%20jdoe";
                // Yes opens the link, No copies it to the clipboard, and Cancel does neither.
                var result = MessageBox.Show("Opening now your default browser to create a YouTrack issue.\n\nIf you choose no, I'll just copy a link to YT.\n\nAttach\"MeshSplitReport.3dm\" and the image on your desktop to get this fixed.", "Send report", MessageBoxButtons.YesNoCancel, MessageBoxType.Question, MessageBoxDefaultButton.OK);
                if (result == DialogResult.Yes)
                {
                    // UseShellExecute lets the operating system open the URL with its default
                    // handler.
                    Process.Start(new ProcessStartInfo(yt_url) { UseShellExecute = true });
                }
                else if (result == DialogResult.No)
                {
                    Clipboard.Instance.Text = yt_url;
                }
            }
            else
            {
                MessageBox.Show("Please send the file \"MeshSplitReport.3dm\" on your desktop to https://forum.example/.", "Send report", MessageBoxType.Information);
            }
            // Success is returned whatever the user chose in the dialog.
            return Rhino.Commands.Result.Success;
        }
    }
}

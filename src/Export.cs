/*
 * Exports a tree of ExportNode entries to a CAD exchange file whose format is chosen by the path's
 * extension. Write resets the shared state, builds one root occurrence named after the export, and
 * turns each node into a nested ExchangeOccurence via ProcessNode, which descends into the
 * attached SceneNode through ProcessSceneNode. Coordinate systems and handles become small
 * generated shapes, made by the modeller, saved to a temporary STEP file and reloaded by
 * ShapeToModel. Every model created that way is kept in _modelList so Write can dispose it after
 * saving, whether or not saving failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.IO;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.MathLib.Utils;
using Geometry1 = QUADATO.Harness.Graphics.Geometrics.Geometries.Base.Geometry1;

namespace QUADATO.Harness.ImportExport {
    public partial class Export : ExchangeBase {
        private Dictionary<Guid, UInt32> _styleDict;
        /// <summary>
        /// Collects each ExchangeModel made by ShapeToModel or RegisterModel; Write disposes all of
        /// them and clears the list after saving.
        /// </summary>
        private List<ExchangeModel> _modelList;
        private ExchangeModel box;
        private ExchangeModel sphere;
        private ExchangeModel hemisphere;
        private ExchangeModel cone;
        private ExchangeModel cylinder;
        private ExchangeModel model;

        private SceneNode _root;
        /// <summary>
        /// Only set by Init, so the shape-building helpers rely on Write having run Init first.
        /// </summary>
        private Modeller _modeller;

        private void Init() {
            // Paired with UnloadExchange in Unload, which Write calls after everything is
            // disposed.
            InitExchange();
            _styleDict = new Dictionary<Guid, uint>();
            _modelList = new List<ExchangeModel>();
            _modeller = new Modeller();
        }

        private void Unload() {
            UnloadExchange();
        }

        private void BinaryReaderToFile(BinaryReader br, string path) {
            // Copies in 32768-byte chunks until Read returns zero at the end of the reader's data.
            byte[] buffer = new byte[32768];
            int numBytesRead;
            // FileMode.Create truncates an existing file at this path, so a partial copy can
            // replace earlier contents.
            FileStream fs =
                new FileStream(path, FileMode.Create, FileAccess.Write);
            try {
                while (true) {
                    numBytesRead = br.Read(buffer,
                        0, buffer.Length);
                    if (numBytesRead <= 0)
                        break;
                    fs.Write(buffer, 0, numBytesRead);
                }
            }
            catch (IOException) {
                // Only IOException is converted; the stream is still closed by the finally block
                // before this propagates.
                throw new ImportExportException(
                    "IOException while trying to save BinaryReader to file.");
            }
            finally {
                fs.Close();
            }
        }

        private void RegisterModel(ExchangeModel model) {
            _modelList.Add(model);
        }

        private void _CreateCoordinateSystem(ExchangeOccurence occ,
                                             SceneNode parent,
                                             Matrix4 mat) {
            /* create axes */
            ModellerShape tempObj = _modeller.CreateCylinder(0.00025f, 0.025f);
            tempObj.SetColor((Color3)FlexColor.Red);
            ExchangePart exchAxis = ShapeToModel(tempObj).Occurences[0].Part;
            ExchangeOccurence occ1 = new ExchangeOccurence();
            occ1.Part = exchAxis;
            // The cylinder is rotated 90 degrees about the second rotation component to lie along
            // X; Y uses -90 about the first, and Z keeps the cylinder's own orientation.
            occ1.Matrix = Matrix4.FromRotation(new Vector3(AngleUtils.DegreesToRadians(0), AngleUtils.DegreesToRadians(90), AngleUtils.DegreesToRadians(0)));
            occ1.Name = "X";

            tempObj = _modeller.CreateCylinder(0.00025f, 0.025f);
            tempObj.SetColor((Color3)FlexColor.Green);
            exchAxis = ShapeToModel(tempObj).Occurences[0].Part;
            ExchangeOccurence occ2 = new ExchangeOccurence();
            occ2.Part = exchAxis;
            occ2.Matrix = Matrix4.FromRotation(new Vector3(AngleUtils.DegreesToRadians(-90), AngleUtils.DegreesToRadians(0), AngleUtils.DegreesToRadians(0)));
            occ2.Name = "Y";

            tempObj = _modeller.CreateCylinder(0.00025f, 0.025f);
            tempObj.SetColor((Color3)FlexColor.Blue);
            exchAxis = ShapeToModel(tempObj).Occurences[0].Part;
            ExchangeOccurence occ3 = new ExchangeOccurence();
            occ3.Part = exchAxis;
            occ3.Name = "Z";
            occ3.Matrix = Matrix4.Identity;

            ExchangeOccurence occ4 = new ExchangeOccurence();
            occ4.Name = parent.Name;
            // Only rotation and translation of mat are kept, and any scale is dropped, so all
            // three axes keep the same size in the export.
            Matrix4 matRot = Matrix4.FromRotation(mat.Rotation);
            Vector3 vecTrans = mat.Translation;
            // Translations are multiplied by 1000 wherever an exchange matrix is built here, for
            // example (0.5, 0, 0) becomes (500, 0, 0).
            Matrix4 matTransl = Matrix4.FromTranslation(1000 * vecTrans);
            occ4.Matrix = matTransl * matRot;

            occ4.AddOccurence(occ1);
            occ4.AddOccurence(occ2);
            occ4.AddOccurence(occ3);
            occ.AddOccurence(occ4);
        }

        /// <summary>
        /// Creates a Box and adds it to the ExchangeOccurence to represent a Handle in Quadato
        /// </summary>
        private void _CreateHandle(ExchangeOccurence occ, SceneNode parent, Matrix4 mat, FlexColor color) {
            // A centered unit box is reduced to a cube with 0.003-unit edges by the scale in
            // occ2's matrix.
            ModellerShape tempObj = _modeller.CreateCenteredBox(Point3.Ones);
            tempObj.SetColor((Color3)color);
            ExchangePart exchPart = ShapeToModel(tempObj).Occurences[0].Part;
            ExchangeOccurence occ1 = new ExchangeOccurence();
            occ1.Part = exchPart;
            occ1.Name = "Handle";
            occ1.Matrix = Matrix4.Identity;
            ExchangeOccurence occ2 = new ExchangeOccurence();
            occ2.Name = parent.Name;
            var s = Matrix4.FromScale((Vector3)(Point3.Ones * 0.003f));
            var r = Matrix4.FromRotation(mat.Rotation);
            var v = mat.Translation;
            // Scale is applied first, then rotation, then the translation scaled by 1000, so the
            // box is sized before it is placed.
            occ2.Matrix = Matrix4.FromTranslation(1000 * v) * r * s;

            occ2.AddOccurence(occ1);
            occ.AddOccurence(occ2);
        }

        public void Write(string path,
                          IEnumerable<ExportNode> root,
                          string name) {
            Init();
            // This local model is the one that gets saved, and it is disposed separately from
            // _modelList.
            ExchangeModel model = new ExchangeModel();
            Exception error = null;
            try {
                /* create an occurrence that is used as root */
                ExchangeOccurence occ = new ExchangeOccurence();
                occ.Name = name;
                occ.Matrix = Matrix4.Identity;
                foreach (ExportNode node in root) {
                    var tempOcc = ProcessNode(node);
                    if (tempOcc != null) {
                        // Top-level nodes take their user properties from node.Properties, while
                        // nested nodes in ProcessNode take them from child.Node.
                        tempOcc.AddUserProperties(node.Properties);
                        occ.AddOccurence(tempOcc);
                    }
                }
                model.AddOccurence(occ);
                // Extensions are compared exactly, so ".STP" does not match ".stp" and falls
                // through to the unsupported-format exception.
                string ext = Path.GetExtension(path);
                if (ext == ".stp" || ext == ".step" || ext == ".stpz") {
                    model.SaveSTEP(path);
                }
                else if (ext == ".sab") {
                    model.SaveACIS(path, true);
                }
                else if (ext == ".sat") {
                    model.SaveACIS(path, false);
                }
                else if (ext == ".igs" || ext == ".iges") {
                    model.SaveIGES(path);
                }
                else if (ext == ".jt") {
                    model.SaveJT(path);
                }
                else if (ext == ".obj") {
                    model.SaveOBJ(path);
                }
                else if (ext == ".x_t") {
                    model.SaveXT(path);
                }
                else if (ext == ".prc") {
                    model.SavePRC(path);
                }
                else if (ext == ".vrml") {
                    model.SaveVRML(path);
                }
                else if (ext == ".u3d") {
                    model.SaveU3D(path);
                }
                else if (ext == ".stl") {
                    model.SaveSTL(path);
                }
                else if (ext == ".3mf") {
                    model.Save3MF(path);
                }
                else {
                    throw new ImportExportException("Unsupported export format.");
                }
            }
            catch (Exception e) {
                // The exception is only recorded here so the cleanup below runs before it is
                // rethrown.
                Debug.WriteLine(e.ToString());
                error = e;
            }
            // Disposes the temporary models made for axes and handles before the saved model is
            // disposed.
            foreach (ExchangeModel exchangeModel in _modelList)
                exchangeModel?.Dispose();
            _modelList.Clear();
            model.Dispose();
            // Forces a collection after the exchange models are disposed and before UnloadExchange
            // runs.
            GC.Collect();
            Unload();
            // The error is passed on to the caller once everything above is released.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
        }

        /// <summary>
        /// Recursive: each ExportNode becomes one occurrence holding its scene content and one
        /// child occurrence per sub-node, and a non-null occurrence is always returned.
        /// </summary>
        public ExchangeOccurence ProcessNode(ExportNode parent) {
            ExchangeOccurence occ = new ExchangeOccurence();
            Matrix4 matRot = Matrix4.FromRotation(parent.Orientation);
            Vector3 vecTrans = parent.Translation;
            Matrix4 matTransl = Matrix4.FromTranslation(1000 * vecTrans);
            occ.Matrix = matTransl * matRot;
            string nodeName = parent.Name;
            if (nodeName != null) {
                // Cleans the occurrence name: "A\r\nB" trims to itself, "\n" becomes a space and
                // "\r" is removed, giving "A B".
                occ.Name = nodeName.Trim().Replace("\n", " ").Replace("\r", "").Replace("\f", "");
                // The progress text gets the raw name, not the cleaned one.
                _progressChangedEventArgs.ItemText = nodeName;
            }
            if (parent.Node != null) {
                if (parent.Node.Style != null) {
                    occ.StyleIndex = GetStyleIndex(parent.Node.Style);
                }
                // Scene content starts with an identity matrix because the node's own placement is
                // already in occ.Matrix.
                ProcessSceneNode(occ, parent.Node, Matrix4.Identity, parent.ExportCS);
            }
            foreach (ExportNode child in parent.SubNodes) {
                ExchangeOccurence occ1 = ProcessNode(child);
                if (occ1 != null) {
                    occ1.AddUserProperties(child.Node);
                    occ.AddOccurence(occ1);
                }
            }
            return occ;
        }

        /// <summary>
        /// mat is the transform accumulated from the starting node down to parent, with
        /// translations still unscaled; the factor of 1000 is applied only when a matrix is
        /// written.
        /// </summary>
        public void ProcessSceneNode(ExchangeOccurence occ,
                                     SceneNode parent,
                                     Matrix4 mat,
                                     bool exportCS) {
            bool visible;
            // Hidden nodes are skipped together with their whole subtree.
            if (!parent.IsVisible)
                return;

            // Coordinate systems and the three handle types produce output only when exportCS is
            // set, and their sub-nodes are never walked.
            if (parent.RenderableType == RENDERABLE_TYPE.RENDERABLE_TYPE_COORDINATE_SYSTEM) {
                if (exportCS)
                    _CreateCoordinateSystem(occ, parent, mat);
            } else if (parent.RenderableType == RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE2D) {
                if (exportCS) {
                    FlexColor color = FlexColor.Blue;
                    // All handles share 0.5 alpha, and only their color tells the handle types
                    // apart.
                    color.A = 0.5f;
                    _CreateHandle(occ, parent, mat, color);
                }
            } else if (parent.RenderableType == RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE_CIRCULAR) {
                if (exportCS) {
                    FlexColor color = FlexColor.Orange;
                    color.A = 0.5f;
                    _CreateHandle(occ, parent, mat, color);
                }
            } else if (parent.RenderableType == RENDERABLE_TYPE.RENDERABLE_TYPE_HANDLE_RECTANGULAR) {
                if (exportCS) {
                    FlexColor color = FlexColor.Green;
                    color.A = 0.5f;
                    _CreateHandle(occ, parent, mat, color);
                }
            } else {
                foreach (Geometry1 geo in parent.Geometries) {
                    // ProcessGeometry receives the node's own matrix, while the occurrence matrix
                    // set below comes from the accumulated mat.
                    var child = ProcessGeometry(geo, parent, parent.Matrix);
                    if (child != null) {
                        // The combined test is true only when all three flags are set, Display
                        // included, so visible ends up true exactly when Display is in
                        // DisabledActions.
                        if (!parent.Renderable.DisabledActions.HasFlag(RenderableActionType.Display) && !parent.Renderable.DisabledActions.HasFlag(RenderableActionType.Display | RenderableActionType.Snap | RenderableActionType.Shading))
                            visible = false;
                        else
                            visible = true;
                        if (visible) {
                            Matrix4 matRot = Matrix4.FromRotation(mat.Rotation);
                            Vector3 vecTrans = mat.Translation;
                            Matrix4 matTransl = Matrix4.FromTranslation(1000 * vecTrans);
                            child.Matrix = matTransl * matRot;
                        } else {
                            // In this branch the scale of the node's full net matrix is kept as
                            // well, applied before rotation and the scaled translation.
                            Matrix4 netMatrix = parent.NetMatrix;
                            Matrix4 matScale = Matrix4.FromScale(netMatrix.Scale);
                            Matrix4 matRot = Matrix4.FromRotation(mat.Rotation);
                            Vector3 vecTrans = mat.Translation;
                            Matrix4 matTransl = Matrix4.FromTranslation(1000 * vecTrans);
                            child.Matrix = matTransl * matRot * matScale;
                        }
                        // Geometry of every nested scene node is added flat to the same occ, not
                        // to nested occurrences.
                        occ.AddOccurence(child);
                    }
                }
                foreach (SceneNode child in parent.SubNodes) {
                    Matrix4 matRot = Matrix4.FromRotation(child.Orientation);
                    Matrix4 matTrans = Matrix4.FromTranslation(child.Translation);
                    Matrix4 matTemp = matTrans * matRot;
                    // The child's local translation and rotation are appended to mat, so a child
                    // at (0.1, 0, 0) under a parent at (1, 0, 0) with no rotation ends up at (1.1,
                    // 0, 0), written as 1100.
                    Matrix4 m = mat * matTemp;
                    ProcessSceneNode(occ, child, m, exportCS);
                }
            }
        }

        public ExchangeModel ShapeToModel(ModellerShape shape) {
            // A fresh GUID name keeps temporary files from different calls apart.
            string tmpPath = FlexIOBase.BuildPath(
                                FlexIOBase.GetPublicUsrHpDTempDir(),
                                Guid.NewGuid().ToString());
            string stepPath = tmpPath + ".stp";
            shape.Save(stepPath);
            // The model is read from the temporary file before the file is deleted, and it is
            // registered for disposal at the end of Write.
            ExchangeModel m = new ExchangeModel(stepPath);
            _modelList.Add(m);
            FlexIOBase.DeleteFile(stepPath, false);
            return m;
        }
    }
}

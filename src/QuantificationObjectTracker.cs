/*
 * Tracks one selected blob through the Z planes of an image stack and turns its plane-to-plane
 * motion into a speed graph. While the object motion tool, motion quantification and calculation
 * are all active, a change of the selection entry attaches a post-message handler. When that
 * message fires, CalculateTrajectory runs once and the handler detaches itself. Each plane is cut
 * out by GetSubImage and labelled into blobs by CalcBlobPositions, which uses the union-find
 * helpers FindRoot and Union over the shared m_binObjects list. The blob nearest the previous
 * position becomes the next one, and the positions, vectors and graph (timed by GetAxis) are
 * published as result objects in TrackingResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using SoftwarePatterns;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.Extensions;
using System.Collections;
using CommonDataStructures.ROIs;
using ResLibrary.ViewModel;


namespace Quantification
{
    class QuantificationObjectTracker : IDisposable
    {

        #region Fields and Properties

        /// <summary>
        /// Result set under the Channels and ROIs selectors; every result object of the tracker is
        /// created in it, under channel 0 and the ROI "Frame".
        /// </summary>
        public QuantificationResults TrackingResults;
        public QuantificationResultsCollection TrackingResultsCollection;

        /// <summary>
        /// Tracked blob centres, one per plane from the start plane up to the plane before the
        /// last.
        /// </summary>
        private ResultObject mBlobPos;
        /// <summary>
        /// Displacements in pixels between consecutive tracked positions; entry i leads from the
        /// position in pointList[i] to the blob matched in the next plane.
        /// </summary>
        private ResultObject mBlobVec;
        /// <summary>
        /// Holds the clicked point as a Point; its subject entry is observed, and a change of it
        /// starts a new tracking run.
        /// </summary>
        private ResultObject mBlobSelection;
        /// <summary>
        /// Speed graph built by MakeGraph; it starts as an empty graph on an empty axis and is
        /// reset the same way when the input image changes.
        /// </summary>
        private ResultObject mBlobGraph;
        private ResultObject mBlobImage;

        /// <summary>
        /// Observes the selection entry and the viewer's input image ID; it is also passed to
        /// SubjectManager.Update to announce progress and new results.
        /// </summary>
        private IObserver mObserver;

        /// <summary>
        /// Point of the last run; an equal selection is ignored, and it is set to (-1, -1) on a new
        /// image so a selection at the earlier point is tracked again.
        /// </summary>
        Point mSelectPoint;

        /// <summary>
        /// Progress of a tracking run as a fraction from 0 to 1, taken from the source data.
        /// </summary>
        private ITSubjectEntry<double> m_ProgressEntry;

        /// <summary>
        /// Blob records of the plane being labelled; label k lives at index k - 1, and parent holds
        /// the label of the next record towards the tree root.
        /// </summary>
        List<BinaryObject> m_binObjects;
        
        #endregion

        #region Constructor

        /// <summary>
        /// Builds the result objects under a fixed selector map and wires the observer; the tracker
        /// reacts only to entry updates that arrive after this returns.
        /// </summary>
        public QuantificationObjectTracker(QuantifySourceData ResourceInfo)
        {
            ArrayList arr = new ArrayList();
            arr.Add(SelectorName.Channels);
            arr.Add(SelectorName.ROIs);

            TrackingResultsCollection = new QuantificationResultsCollection(ResourceInfo.SystemOfUnits);
            TrackingResults = TrackingResultsCollection.CreateQuantificationResults(arr);
            Hashtable selector = new Hashtable();
            selector.Add(SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(0));
            selector.Add(SelectorName.ROIs, "Frame");

            if (mBlobPos == null)
            {
                mBlobPos = TrackingResults.CreateResultObject(selector, "BlobPos");
            }
            if (mBlobVec == null)
            {
                mBlobVec = TrackingResults.CreateResultObject(selector, "BlobVec");
            }
            if (mBlobSelection == null)
            {
                mBlobSelection = TrackingResults.CreateResultObject(selector, "mBlobSelection");
            }
            if (mBlobGraph == null)
            {
                mBlobGraph = TrackingResults.CreateResultObject(selector, "mBlobGraph");
            }
            if (mBlobImage == null)
            {
                mBlobImage = TrackingResults.CreateResultObject(selector, "mBlobImage");
            }

            mBlobGraph.Object = new Graph(new Axis());

            mObserver = SubjectManager.CreateObserver("QuantificationObjectTracker");
            mObserver.Register(mBlobSelection.SubjectEntry);
            mObserver.Register(ResourceInfo.ViewerInputElementID);

            m_ProgressEntry = ResourceInfo.Progress;

            mObserver.UpdateEvent += ObserverUpdateEvent;
        }


        #endregion

        #region Observer

        private void ObserverUpdateEvent(object sender, EventArgs e)
        {
            // Reacts only when the object motion tool is active, the quantification type is motion
            // and calculation is enabled. Otherwise changes are ignored.
            if(QuanificationLogic.Instance.QuantifyEntries.CurrentMotionTool.Get() == EQuantifyMotionToolType.eObject
                && QuanificationLogic.Instance.QuantifyEntries.QuantificationType.Get() == EQuantification.eMotion
                && QuanificationLogic.Instance.CalculationEnabledEntry.Get())
            { 
                // A new selection does not calculate at once: the handler is attached to the post
                // message, and the return skips the image check within the same update.
                if (mObserver.HasEntryChanged(mBlobSelection.SubjectEntry))
                {
                    PostMessage_ObjectTrackChange.GetHandler().Event += QuantificationObjectTracker_TriggerCalculation;
                    return;
                }
                else if (mObserver.HasEntryChanged(QuanificationLogic.Instance.SourceData.ViewerInputElementID))
                {
                    // A new input image invalidates the old trajectory, so the positions, vectors
                    // and graph are reset to empty, and the selected point is forgotten.
                    mSelectPoint = new Point(-1, -1);
                    mBlobPos.Object = new List<PointF>();
                    mBlobVec.Object = new List<PointF>();
                    mBlobGraph.Object = new Graph(new Axis()); 
                }

            }
        }

        /// <summary>
        /// The observer and a pending post-message handler are released here. The result
        /// collection is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (mObserver != null)
            {
                mObserver.UpdateEvent -= ObserverUpdateEvent;
                mObserver.Dispose();
                mObserver = null;
            }
            MessageDecoupler.GetHandler(typeof(PostMessage_ObjectTrackChange)).Event -= QuantificationObjectTracker_TriggerCalculation;
            PostMessage_ObjectTrackChange.SwitchTimerOff();
        }

        /// <summary>
        /// Runs when the post message fires; the handler removes itself and switches the timer off,
        /// so one selection change yields one calculation.
        /// </summary>
        private void QuantificationObjectTracker_TriggerCalculation(object source, PostMessageArgs Args)
        {
            CalculateTrajectory();

            PostMessage_ObjectTrackChange.GetHandler().Event -= QuantificationObjectTracker_TriggerCalculation;
            PostMessage_ObjectTrackChange.SwitchTimerOff();
        }

        private void CalculateTrajectory()
        {
            ITSubjectEntryReadOnly< int > ImageID = QuanificationLogic.Instance.SourceData.ViewerInputElementID;

            int id = ImageID.Get();
            // An ID of 0 means there is no input image, so nothing is tracked.
            if (id == 0) return; 

            DMObject Obj = DataContainerClient.Instance().GetFactory().GetElement(id);
           
            // Any element that is not a DMImage, and any RGB image, ends the run without touching
            // the results.
            if( Obj == null || !(Obj is DMImage) || (Obj as DMImage).GetImageDescription().IsRGBImage()) return;
            
            DMImage img = (Obj as DMImage);

            // A copy, so that advancing it below leaves the viewer's position as it is.
            DimensionVector< ulong> nCurrent = (DimensionVector<ulong>)QuanificationLogic.Instance.SourceData.ViewerDimPositions.Value.Clone();
             

            // Tracking needs a clicked Point and a Z dimension to step through; without either,
            // the results stay as they are.
            if (mBlobSelection.Object is Point && img.GetImageDescription().HasDimension(EDimIdentifier.EDimZ))
            {

                Point nextPoint = (Point)mBlobSelection.Object;

                // Clicking the same point again does not repeat the run.
                if (nextPoint.X == mSelectPoint.X && nextPoint.Y == mSelectPoint.Y) return;

                mSelectPoint = nextPoint;
                // Start plane, passed to MakeGraph to place the vectors on the time axis of the
                // whole stack.
                uint nStart = (uint)nCurrent.Get(EDimIdentifier.EDimZ);

                List<PointF> points = CalcBlobPositions(GetSubImage(img, nCurrent));

                List<PointF> vectors = new List<PointF>();
                List<PointF> pointList = new List<PointF>();

                // The blob nearest the click in the current plane is the start; with no blob at
                // all, GetNearestNeighbor yields (0, 0).
                PointF point = GetNearestNeighbor(points, new PointF(mSelectPoint.X, mSelectPoint.Y));
                m_ProgressEntry.Set(0);
                    
                try
                {
                    // Steps from the current plane to the last one. Example: 5 planes and a start
                    // at Z = 2 give two passes, Z = 3 and Z = 4, so pointList holds the positions
                    // of planes 2 and 3 and vectors holds 2→3 and 3→4; the position in the last
                    // plane is not stored.
                    while (nCurrent.Get(EDimIdentifier.EDimZ) + 1 < img.GetImageDescription().GetDimDescription(EDimIdentifier.EDimZ).NumberOfElements)
                    {

                        nCurrent.Set(EDimIdentifier.EDimZ, nCurrent.Get(EDimIdentifier.EDimZ) + 1);

                        pointList.Add(point);
                        
                        List<PointF> points2 = CalcBlobPositions(GetSubImage(img, nCurrent));

                        // Greedy matching: the blob closest to the previous position, however far
                        // away, becomes the tracked blob.
                        PointF point1 = GetNearestNeighbor(points2, point);

                        vectors.Add(new PointF(point1.X - point.X, point1.Y - point.Y));
                        
                        point = point1;

                        // Progress is pushed only once it has risen by more than 0.1 since the
                        // last push. Example: with 100 planes and a start at 0, the first push
                        // comes at Z = 11 with 0.11.
                        if (nCurrent.Get(EDimIdentifier.EDimZ) / (double)img.GetImageDescription().GetDimDescription(EDimIdentifier.EDimZ).NumberOfElements - m_ProgressEntry.Get() > 0.1)
                        {
                            m_ProgressEntry.Set(nCurrent.Get(EDimIdentifier.EDimZ) / (double)img.GetImageDescription().GetDimDescription(EDimIdentifier.EDimZ).NumberOfElements);
                            SubjectManager.Update(mObserver);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the lists gathered so far are still published below, so the
                    // results show the trajectory up to the failing plane.
                    DebugSystem.Trace(ex.ToString());

                    if (QuanificationLogic.Instance != null && QuanificationLogic.Instance.MessageNotificator != null)
                    {
                        LanguageService service = LanguageService.Instance;
                        QuanificationLogic.Instance.MessageNotificator.ShowMessage(service.GetLocalizedString("ObjectTrackingFailedMessage"));
                    }

                    m_ProgressEntry.Set(1);
                    SubjectManager.Update(mObserver);
                }

                m_ProgressEntry.Set(1);

                mBlobPos.Object = pointList;
                mBlobVec.Object = vectors;

                MakeGraph(vectors, img, nStart);

                SubjectManager.Update(mObserver);
            }
        }

        /// <summary>
        /// Build a list of pixel-velocities into a single Graph.
        /// </summary>
        private void MakeGraph(List<PointF> vecList, DMImage image, uint nStart)
        {
            Axis axis = GetAxis(image);

            Graph g = new Graph(axis);

            uint i = 0;

            DMDimensionDescription xDim = image.GetImageDescription().GetDimDescription(EDimIdentifier.EDimX);
            bool FrameAsUnit = false;
            // GetAxis returns either an empty axis or one entry per plane, so frame units are
            // chosen exactly when the stack has no usable time stamps.
            if (axis.Count < image.GetImageDescription().GetDimDescription(EDimIdentifier.EDimZ).NumberOfElements)
            {
                FrameAsUnit = true;
                axis.Unit = "frame";
            }
            else
            {
                axis.Unit = "s";
            }
            
            foreach (PointF p in vecList)
            {
                // Speed is the Euclidean length of the displacement in pixels per plane; a vector
                // of (3, 4) gives 5.
                double speed = Math.Sqrt(p.X * p.X + p.Y * p.Y);

                GraphValue val;
                if (FrameAsUnit)
                {
                    // In frame units the axis is filled here with plane numbers, and each value
                    // points at its own new entry. Example: nStart = 2 gives axis entries 2, 3, 4,
                    // … with values at indices 0, 1, 2.
                    axis.Add(nStart + i);
                    val.AxisIndex = i;
                    val.Value = speed;
                    g.Unit = "pixel/frame";
                }
                else
                {
                    val.AxisIndex = nStart + i;
                    // Vector i leads from frame nStart + i to the next one; axis[nStart + i + 1]
                    // exists because the vectors end at the last frame. Example: 3 pixels with an
                    // X length of 1e-4 over 1000 elements and 0.5 s between frames gives
                    // 3*1e-7/0.5 = 6e-7 m/s.
                    val.Value = speed * xDim.Length / xDim.NumberOfElements / (axis[nStart + i + 1] - axis[nStart + i]);
                    g.Unit = "m/s";
                }

                
                g.Add(val);

                i++;
            }
            mBlobGraph.Object = g;        
        }

        /// <summary>
        /// Returns the seconds since the first stamp for each Z plane, or an empty axis when the
        /// stamps cannot cover the stack.
        /// </summary>
        private Axis GetAxis(DMImage image)
        {
            Axis axis = new Axis();

            ArrayList Stamps = image.GetTimeStampList(0, null, EDimIdentifier.EDimZ);

            DMDimensionDescription dim = image.GetImageDescription().GetDimDescription(EDimIdentifier.EDimZ);
   
            // Empty when there are no stamps or more than one is missing; exactly one missing
            // stamp is tolerated.
            if (Stamps.Count == 0 ||
                Stamps.Count < (int)dim.NumberOfElements - 1)
            {
                return axis;
            }

            DateTime origin = (DateTime)Stamps[0];

            int start = -1;
            int end = -1;
            DateTime tlast = origin;
            // start and end stay -1, so the check below admits every plane and the axis gets one
            // entry per plane.
            for (int d = 0; d < (int)dim.NumberOfElements; d++)
            {
                // When exactly one stamp is missing, the last frame follows the previous stamp by
                // the interval before it.
                if (d < Stamps.Count)
                {
                    tlast = (DateTime)Stamps[d];
                }
                else if (d > 1)
                {
                    // Example: stamps at 0, 0.5 and 1.0 s for four planes give 1.0 + (1.0 - 0.5) =
                    // 1.5 s for the last plane. With a single stamp and two planes neither branch
                    // applies, and both planes get 0.
                    tlast = tlast.Add(tlast.Subtract((DateTime)Stamps[d - 2]));
                }


                if (d < start || d > end)
                {
                    TimeSpan t = tlast.Subtract(origin);
                    axis.Add(t.TotalSeconds);
                }
            }
            return axis;
        }


        /// <summary>
        /// Calculate the positions of Blobs
        /// Labeling independent Blobs in binary images with a union-find of connected pixels
        /// and returning the center of each resulting blob
        /// </summary>
        private unsafe List<PointF> CalcBlobPositions(IImage image)
        {
            List<PointF> points = new List<PointF>();

            /// image resolution
            DMImageDescription img = image.GetImageDescription();

            DMChannelDescription chanDescr = img.GetChannelDescription(0);
            
            // define current label
            ushort current = 0;

            // 2d binary array
            ushort[,] labels = new ushort[(ushort)img.GetDimDescription(EDimIdentifier.EDimX).NumberOfElements,
                                                   (ushort)img.GetDimDescription(EDimIdentifier.EDimY).NumberOfElements];
            
            // create list of binary label
            m_binObjects = new List<BinaryObject>();


            // prepare memory access
            ulong currentPixel = 0;
            // Pixels of channel 0 are read as single bytes from the image memory, starting at the
            // channel's offset.
            MemoryAccess imageMem = image.GetMemory(false);
            unsafe
            {
                byte* DataPtr = (byte*)imageMem.GetMemoryPtr() + chanDescr.MemoryOffset.BytesInc;

                // labeling each newly found pixel
                // labeling of equivalents pixels in the way that they join trees to previous found pixel

                for (ushort y = 0; y < (ushort)img.GetDimDescription(EDimIdentifier.EDimY).NumberOfElements; y++)
                {
                    for (ushort x = 0; x < (ushort)img.GetDimDescription(EDimIdentifier.EDimX).NumberOfElements; x++)
                    {
                        byte pixel = *(DataPtr + currentPixel);
                        // The offset advances only by the X increment, so row y is read right
                        // after the end of row y - 1 in memory.
                        currentPixel += img.GetDimDescription(EDimIdentifier.EDimX).MemoryIncrement.BytesInc;


                        // remove noise
                        if (pixel > 0)
                        {
                            // set labels for 2d array depending on neighboring pixels 
                            if (x > 0 && labels[x - 1, y] != 0)
                            {
                                // With the left neighbour labelled: if no upper neighbour is
                                // labelled, the pixel takes the left label; if both are, it takes
                                // the upper label, and the two trees are joined when the labels
                                // differ. Example: in a U shape whose arms got labels 1 and 2, the
                                // bottom row hangs 1 under 2.
                                if (y == 0 || labels[x, y - 1] == 0)
                                {
                                    labels[x, y] = labels[x - 1, y];
                                }
                                else
                                {
                                    labels[x, y] = labels[x, y - 1];
                                    if (labels[x - 1, y] != labels[x, y - 1])
                                    {
                                        BinaryObject u = m_binObjects[labels[x - 1, y] - 1];
                                        BinaryObject v = m_binObjects[labels[x, y] - 1];
                                        Union(u, v);
                                    }

                                }
                                // The record of the label just given grows by this pixel; after
                                // the scan the roots merge these records.
                                m_binObjects[labels[x, y] - 1].Update(x, y);
                            }
                            else if (y > 0 && labels[x, y - 1] != 0)
                            {
                                // Here only the upper neighbour is labelled, so the pixel takes
                                // its label.
                                if (x == 0 || labels[x - 1, y] == 0)
                                {
                                    labels[x, y] = labels[x, y - 1];
                                }
                                else
                                {
                                    labels[x, y] = labels[x, y - 1];
                                    if (labels[x - 1, y] != labels[x, y - 1])
                                    {
                                        BinaryObject u = m_binObjects[labels[x - 1, y] - 1];
                                        BinaryObject v = m_binObjects[labels[x, y] - 1];
                                        Union(u, v);
                                    }
                                }
                                m_binObjects[labels[x, y] - 1].Update(x, y);
                            }
                            else
                            {
                                // With neither neighbour labelled a new blob starts; labels count
                                // from 1, so 0 marks background, and label k is stored at index k
                                // - 1.
                                current++;
                                labels[x, y] = current;
                                m_binObjects.Add(new BinaryObject(current, x, y));

                            }
                        }
                        else
                        {
                            labels[x, y] = 0;
                        }
                    }

                }
            }

            // The memory is released before the post-pass, which works only on the label records.
            imageMem.Dispose();

           
            // find roots to join trees together  
            // combine bounding boxes
            foreach (BinaryObject b in m_binObjects)
            {
                // Every record is merged into its root, so each root ends with the extent of its
                // whole connected blob.
                BinaryObject root = m_binObjects[FindRoot(b) - 1];
                root.Combine(b);
            }

            // calculate centroid
            foreach( BinaryObject b in m_binObjects)
            {
                // Only roots, whose label equals their parent, stand for a blob, so each connected
                // region yields one centre.
                if (b.label == b.parent && b.Area() >= 0)
                {
                    float[] ret = b.Center();
                    points.Add(new PointF(ret[0],ret[1]));
                }

            }
            return points;
        }

        /// <summary>
        /// Follows parent labels up to the record whose parent is itself; only the starting record
        /// is then pointed straight at the root. Example: a chain 3 → 2 → 1 with 1 as root returns
        /// 1 and sets record 3's parent to 1.
        /// </summary>
        private ushort FindRoot(BinaryObject bin)
        {
            BinaryObject current = bin;

            while (current.label != current.parent)
            {
                current = m_binObjects[current.parent - 1];
            }

            bin.parent = current.label;

            return current.label;
        }

        /// <summary>
        /// Union of two labels. Two pixels are equivalent if they have the same label
        /// </summary>
        private bool Union(BinaryObject x, BinaryObject y)
        {
            // Both sides are resolved to their roots first, so the link always joins root to root
            // and no cycle can form.
            ushort jx = FindRoot(x);
            ushort jy = FindRoot(y);
            if (jx == jy) return false; // Checks if same tree

            m_binObjects[jx - 1].parent = jy; // Joins Tree of x to the Tree of y
            return true;
        }

        /// <summary>
        /// Calculation of the motion vectors in 2D images
        /// </summary>
        private List<PointF> CalcVectors(List<PointF> pointsA, List<PointF> pointsB)
        {
            // For each point of pointsA, gives the vector to its nearest point in pointsB.
            // Example: (1, 1) against (4, 5) and (0, 0) has distances 5 and about 1.41, so the
            // vector is (-1, -1). With an empty pointsB the target stays (0, 0).
            List<PointF> vectors = new List<PointF>();
            foreach (PointF p1 in pointsA)
            {
                double minDist = 1e+21;
                PointF ret = new PointF();
                foreach (PointF p2 in pointsB)
                {
                    double x = p2.X - p1.X;
                    double y = p2.Y - p1.Y;
                    double dist = Math.Sqrt(x * x + y * y);

                    if (dist < minDist)
                    {
                        minDist = dist;
                        ret.X = p2.X;
                        ret.Y = p2.Y;
                        
                    }
                }

                vectors.Add(new PointF(ret.X - p1.X, ret.Y - p1.Y));
            }

            return vectors;
        }

        /// <summary>
        /// Linear scan for the closest point; ties keep the earlier point because the comparison is
        /// strict, and an empty list returns (0, 0). Example: from (2, 2) among (5, 6) and (2, 3)
        /// the distances are 5 and 1, so (2, 3) wins.
        /// </summary>
        private PointF GetNearestNeighbor(List<PointF> pointsB, PointF pointA)
        {
            double minDist = 1e+21;
            PointF ret = new PointF();
            foreach (PointF p2 in pointsB)
            {
                double x = p2.X - pointA.X;
                double y = p2.Y - pointA.Y;
                double dist = Math.Sqrt(x * x + y * y);

                if (dist < minDist)
                {
                    minDist = dist;
                    ret.X = p2.X;
                    ret.Y = p2.Y;                    
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Returns the 2d sub image at the given position of the stack
        /// </summary>
        private IImage GetSubImage(IImage CurrentImage, DimensionVector<ulong> nCurrent)
        {
            DMImageDescription ImgDescr = CurrentImage.GetImageDescription();

            // Returns null when nCurrent.Contains rejects the image's dimensions.
            if (!nCurrent.Contains(ImgDescr.GetDimensions()))
            {
                return null;
            }

            DMImageDescription subImgDescr = (DMImageDescription)ImgDescr.Clone();

            subImgDescr.RemoveAllDimDescriptions();

            ulong offset = 0;
            // The first two dimensions stay as the plane's own; each higher dimension adds its
            // position times its byte increment to the offset. Example: Z at 3 with an increment
            // of 262144 bytes gives an offset of 786432.
            for (int i = 0; i < ImgDescr.NumberOfDimensions; i++)
            {
                DMDimensionDescription descr = ImgDescr.GetDimDescription(i);
                if (i < 2)
                {
                    subImgDescr.AddDimDescription(descr, true);

                }
                else
                {
                    offset += nCurrent.Get(descr.DimID) * descr.MemoryIncrement.BytesInc;
                    descr.NumberOfElements = 1;
                }
            }

            return CurrentImage.GetSubImage(offset, subImgDescr);
        }




        #endregion

    }
}

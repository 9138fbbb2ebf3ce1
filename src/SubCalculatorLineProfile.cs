/*
 * Computes intensity profiles of the current image along line, polyline or range ROIs, one graph
 * and one statistics table per channel. CreateOutputs first asks CreateLineList for the ROI's
 * segments, clipped against the image in world units and then mapped to pixel coordinates.
 * CreateAxis turns those segments into the shared position axis. Each channel is then sampled by
 * CalculateLineProfile or CalculateRangeProfile and summarised by AnalyseGraph. Result objects are
 * created once per channel, kept in the ROIToChannelInfo lists by channel index, and reused on
 * later calls. The oversampling value sets the sample density, and a value of 1 switches sampling
 * from nearest-pixel to bilinear interpolation.
 */
using System;
using System.Collections;
using System.Drawing;
using LMSDataContainerWrapper;
using SoftwarePatterns;
using CommonDataStructures;
using ResLibrary.ViewModel;
using CommonDataStructures.ROIs;
using CommonDataStructures.SISystem;
namespace Quantification
{
	public class SubCalculatorLineProfile : SubCalculatorSingleFrame
	{
		#region SubCalculatorLineProfile
		public SubCalculatorLineProfile( ITSubjectEntry<uint> oversampling, int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID, DimensionVector<ulong> currentDimePos, LMSQuantityConfiguration systemOfUnits )
			: base( multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits )
		{
			m_OverSampling = oversampling;
			// Only a non-null oversampling entry is registered with the inherited observer; the
			// sampling code calls m_OverSampling.Get() directly.
			if( m_OverSampling != null )
				_Observer.Register(m_OverSampling);
		}

		ITSubjectEntry<uint> m_OverSampling = null;
		/// <summary>
		/// When __bTest is set, each channel's graph is also handed to m_TestMem; when __bTestClear
		/// is set, m_TestMem is emptied after each channel.
		/// </summary>
		CalculatorMemorizer m_TestMem;
		bool __bTest;
		bool __bTestClear;

		public override string CalculatorTypeGraphName
		{
			get
			{
				return CalculatorLineProfile.CalculatorResultName + " Graph";
			}
		}
		public override string CalculatorTypeTableName
		{
			get
			{
				return CalculatorLineProfile.CalculatorResultName + " Table";
			}
		}

		/// <summary>
		/// Maps pixel indices to physical coordinates through the descriptions of dimensions 0 and
		/// 1.
		/// </summary>
		PointF GetPhysicalInFramePos( Point Pixel )
		{
			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			DMDimensionDescription dimDescX = imageDesc.GetDimDescription( 0 );
			DMDimensionDescription dimDescY = imageDesc.GetDimDescription( 1 );

			PointF result = new PointF();
			result.X = (float)dimDescX.GetPhysicalValueOfElement( (uint)Pixel.X );
			result.Y = (float)dimDescY.GetPhysicalValueOfElement( (uint)Pixel.Y );
			return result;
		}


		double CalcLength( PointF A, PointF B )
		{
			double dX = A.X - B.X;
			double dY = A.Y - B.Y;
			return Math.Sqrt( dX * dX + dY * dY );
		}

		/// <summary>
		/// Range segments are stretched to the full image height, so their length is measured along
		/// Y only; the result is negative when B lies above A.
		/// </summary>
		float CalcRangeLength( PointF A, PointF B )
		{
			return B.Y - A.Y;
		}

		void Swap( ref PointF A, ref PointF B )
		{
			PointF temp = A;
			A = B;
			B = temp;
		}

		void Swap( ref float A, ref float B )
		{
			float temp = A;
			A = B;
			B = temp;
		}

		void SwapXY( ref PointF A )
		{
			float temp = A.X;
			A.X = A.Y;
			A.Y = temp;
		}

		/// <summary>
		/// Puts A at the smaller X, rejects a segment lying wholly left or right of the bounds, and
		/// moves any endpoint that crosses a bound onto it using y = m x + h. Example: A=(0,0),
		/// B=(10,10), Left=2, Right=5 gives m=1 and h=0, so A becomes (2,2) and B becomes (5,5).
		/// </summary>
		bool ClipLineInX( ref PointF A, ref PointF B, float Left, float Right )
		{
			bool swapped = ( A.X > B.X );
			if( swapped )
				Swap( ref A, ref B );

			float A_x = A.X;
			float B_x = B.X;

			if( B_x < Left )
				return false;

			if( A_x > Right )
				return false;

			// The comparisons are strict, so an endpoint lying exactly on a bound is not moved,
			// and a vertical segment (equal X) never reaches the slope division.
			bool clipLeft = A_x < Left && B_x > Left;
			bool clipRight = A_x < Right && B_x > Right;

			if( ( clipLeft || clipRight ) )
			{
				float m = ( B.Y - A.Y ) / ( B.X - A.X );
				float h = A.Y - m * A.X;

				float AyN = m * Left + h;
				float ByN = m * Right + h;

				if( clipLeft )
				{
					A.X = Left;
					A.Y = AyN;
				}
				if( clipRight )
				{
					B.X = Right;
					B.Y = ByN;
				}
			}

			// Restoring the caller's order keeps A as the segment's start, which CreateLineInfo
			// needs to measure how much was clipped off the front.
			if( swapped )
				Swap( ref A, ref B );

			return true;
		}

		/// <summary>
		/// Swaps the coordinates so the X clipper can handle the Y bounds, then swaps them back,
		/// which also restores the endpoint order.
		/// </summary>
		bool ClipLineInY( ref PointF A, ref PointF B, float Top, float Bottom )
		{
			SwapXY( ref A );
			SwapXY( ref B );
			bool result = ClipLineInX( ref A, ref B, Top, Bottom );
			SwapXY( ref A );
			SwapXY( ref B );
			return result;
		}

		/// <summary>
		/// Clips in X first, then clips the already-clipped points in Y; both passes run, and the
		/// result is false if either pass rejects the segment.
		/// </summary>
		bool ClipLine( ref PointF A, ref PointF B, RectangleF Rect )
		{
			bool result = true;
			result &= ClipLineInX( ref A, ref B, Rect.Left, Rect.Right );
			result &= ClipLineInY( ref A, ref B, Rect.Top, Rect.Bottom );
			return result;
		}

		/// <summary>
		/// One profile segment. Offset and ClippedLength are in world units along the whole ROI
		/// path, A and B are pixel coordinates, Width is in pixels, and NumberOfSamplePoints is the
		/// count of samples taken along the segment.
		/// </summary>
		class LineInfo
		{
			public double Offset;
			public PointF A;
			public PointF B;
			public double Width;
			public uint NumberOfSamplePoints;
			public double ClippedLength;
		}

		/// <summary>
		/// WholeLength is the running path length before this segment. It returns null when the
		/// segment lies wholly outside the image. Example: with a first segment 10 long and a
		/// second one starting 2 units outside the image, the second segment's Offset is 10 + 2.
		/// </summary>
		LineInfo CreateLineInfo( ref double WholeLength, PointF A, PointF B, RectangleF ImageRect, ScaleTransform RealWorldToImageTrans, double width )
		{
			LineInfo info = null;

			PointF EmbryonalStartPoint = A;

			double Length = CalcLength( A, B );

			if( ClipLine( ref A, ref B, ImageRect ) )
			{
				double OffsetOffset = CalcLength( EmbryonalStartPoint, A );
				info = new LineInfo();
				info.A = A;
				info.B = B;
				info.Offset = WholeLength + OffsetOffset;
				info.ClippedLength = CalcLength( info.A, info.B );

				info.A = RealWorldToImageTrans.TransWorldToScreen( info.A );
				info.B = RealWorldToImageTrans.TransWorldToScreen( info.B );
				// The line width is converted to pixels and rounded, with a minimum of 1.
				info.Width = Math.Max( 1, Math.Round( RealWorldToImageTrans.TransWorldToScreenLenght_DX( width ) ) );
				double l = CalcLength( info.A, info.B );
				// Sample count is the pixel length times the oversampling, rounded; e.g. 12.4 px
				// at oversampling 2 gives 25.
				info.NumberOfSamplePoints = (uint)Math.Round( l * m_OverSampling.Get() );
			}

			// The unclipped length is added even when the segment is rejected, so later offsets
			// still measure along the full ROI.
			WholeLength += Length;
			return info;
		}

		/// <summary>
		/// Treats the segment as an X interval. It returns null when the segment does not overlap
		/// the image, and here touching an edge counts as outside. X is clamped to the image and Y
		/// is forced to span the full image height.
		/// </summary>
		LineInfo CreateRangeInfo( ref double WholeLength, PointF A, PointF B, RectangleF ImageRect, ScaleTransform RealWorldToImageTrans )
		{
			LineInfo info = null;
			bool swapped = ( A.X > B.X );
			if( swapped )
				Swap( ref A, ref B );

			float A_x = A.X;
			float B_x = B.X;

			if( B_x <= ImageRect.Left )
				return info;

			if( A_x >= ImageRect.Right )
				return info;

			bool clipLeft = A_x < ImageRect.Left && B_x > ImageRect.Left;
			bool clipRight = A_x < ImageRect.Right && B_x > ImageRect.Right;

			if( clipLeft )
			{
				A.X = ImageRect.Left;
			}
			if( clipRight )
			{
				B.X = ImageRect.Right;
			}

			A.Y = ImageRect.Top;
			B.Y = ImageRect.Bottom;

			// The start point is taken after clipping, so OffsetOffset is 0 here and Offset equals
			// WholeLength.
			PointF EmbryonalStartPoint = A;

			float Length = CalcRangeLength( A, B );

			float OffsetOffset = CalcRangeLength( EmbryonalStartPoint, A );
			info = new LineInfo();
			info.A = A;
			info.B = B;
			info.Offset = WholeLength + OffsetOffset;
			info.ClippedLength = CalcRangeLength( info.A, info.B );

			info.A = RealWorldToImageTrans.TransWorldToScreen( info.A );
			info.B = RealWorldToImageTrans.TransWorldToScreen( info.B );
			// The pixel height is raised to at least 1 before the oversampling factor is applied.
			float l = (float)Math.Max( 1, CalcRangeLength( info.A, info.B ) );
			info.NumberOfSamplePoints = (uint)Math.Round( l * m_OverSampling.Get() );

			WholeLength += Length;
			if( double.IsNaN( info.A.X ) )
				return info;
			return info;
		}

		/// <summary>
		/// Returns an empty list for a non-SingleROI, a missing current image, or an image with
		/// fewer than two dimensions. Otherwise it turns each pair of consecutive vertices into a
		/// LineInfo.
		/// </summary>
		ArrayList CreateLineList( ROI roi )
		{
			ArrayList lineList = new ArrayList();
			SingleROI SrOI = roi as SingleROI;
			if( SrOI == null )
				return lineList;

			if( m_CurrentSubImage == null )
				return lineList;

			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			if( imageDesc.NumberOfDimensions < 2 )
				return lineList;

			DMDimensionDescription dimDescX = imageDesc.GetDimDescription( 0 );
			DMDimensionDescription dimDescY = imageDesc.GetDimDescription( 1 );

			ScaleTransform realWorldImageToImageTrans = new ScaleTransform();
			// The drawing area is the pixel grid, with Y counted from the bottom left.
			realWorldImageToImageTrans.DrawingArea = new RectangleF( 0, 0, dimDescX.NumberOfElements, dimDescY.NumberOfElements );
			realWorldImageToImageTrans.YStart = EnumYOrigin.BotLeft;

			// The image's world rectangle, sized by the physical lengths of dimensions 0 and 1;
			// vertices are clipped against it before being mapped to pixels.
			RectangleF imageRect = new RectangleF( (float)( -dimDescX.Origin - dimDescX.Length / 2 ), (float)( dimDescY.Origin - dimDescY.Length / 2 ), (float)dimDescX.Length, (float)dimDescY.Length );
			realWorldImageToImageTrans.WorldCoordinates = imageRect;

			PointF[] vertices = SrOI.TransformedVertices;
			int arrayLength = vertices.Length;
			double WholeLength = 0;
			// This is how many vertices back the start of the next segment lies. Example: if v0 to
			// v1 yields fewer than 2 samples, it is skipped, this becomes 2, and the next segment
			// runs from v0 to v2.
			int NumberOfConsecutiveInvalidPoints = 1;
			for( int count = 1; count < arrayLength; count++ )
			{
				LineInfo lineInfo = null;
				// Range segments go through CreateRangeInfo without the short-segment merging.
				if( roi.ROIType == LMSDataContainerWrapper.EROIType.eRange )
				{
					lineInfo = CreateRangeInfo( ref WholeLength, vertices[count - 1], vertices[count],
						imageRect, realWorldImageToImageTrans );
				}
				else
				{
					// Saved so that the length of a skipped short segment can be undone, since the
					// merged segment covers that stretch again.
					double WL = WholeLength;
					lineInfo = CreateLineInfo( ref WholeLength, vertices[count - NumberOfConsecutiveInvalidPoints],
						vertices[count], imageRect, realWorldImageToImageTrans, roi.LineWidth );

					//handle zero or only one valid pixel
					if( lineInfo != null )
					{
						if( lineInfo.NumberOfSamplePoints < 2 )
						{
							// Only when the last segment is reached with nothing kept yet is the
							// short segment kept, as a single sample.
							if( count == arrayLength - 1 && lineList.Count == 0 )
							{
								// for CurrentROI, the roi is closed, so on a single line here with length 0.
								// This is the case only if the line is all in only one pixel in image space and the ROI is closed.
								// For now we want only a value of the pixel, so use a number of sample points of 1.
								lineInfo.NumberOfSamplePoints = 1;
							}
							else
							{
								WholeLength = WL;
								++NumberOfConsecutiveInvalidPoints;
								continue;
							}
						}
						// Reached only for a kept segment; a segment rejected by clipping (null)
						// leaves the counter and its added length unchanged.
						NumberOfConsecutiveInvalidPoints = 1;
					}
				}

				if( lineInfo != null )
				{
					lineList.Add( lineInfo );
				}
			}

			// The closing segment runs from the last vertex back to the first and is added without
			// the short-segment check.
			if( SrOI.IsClosed )
			{
				LineInfo lineInfo = CreateLineInfo( ref WholeLength, vertices[arrayLength - 1], vertices[0], imageRect, realWorldImageToImageTrans, roi.LineWidth );
				if( lineInfo != null )
					lineList.Add( lineInfo );
			}

			return lineList;
		}

		/// <summary>
		/// The axis unit comes from dimension 1, or from dimension 0 for one-dimensional images.
		/// Each segment adds NumberOfSamplePoints positions starting at its Offset. Example: Offset
		/// 3, ClippedLength 4 and 5 samples give a step of 0.99999, so the positions are 3,
		/// 3.99999, 4.99998, 5.99997 and 6.99996.
		/// </summary>
		Axis CreateAxis( ArrayList LineList )
		{
			Axis result = new Axis();

			int dimNum = 1;
			if( dimNum >= m_CurrentSubImage.GetImageDescription().NumberOfDimensions )
				dimNum = 0;
			result.Unit = m_CurrentSubImage.GetImageDescription().GetDimDescription( dimNum ).Unit;

			foreach( LineInfo info in LineList )
			{
				uint numberOfSamplePoints = info.NumberOfSamplePoints;
				double length = info.ClippedLength;

				double dLength = 0; // decrease first so that we have 0 ... Length, not 0 ... (LineList.Count - 1) / LineList.Count * Length
				double l = 0;
				// A segment with a single sample adds only its Offset.
				if( numberOfSamplePoints > 1 )
				{
					dLength = ( length * 0.99999 ) / ( numberOfSamplePoints - 1 );
				}

				for( uint NumberOfSamplePoint = 0; NumberOfSamplePoint < numberOfSamplePoints; ++NumberOfSamplePoint )
				{
					result.Add( info.Offset + l );
					l += dLength;
				}
			}
			return result;
		}

		/// <summary>
		/// Runs once per frame and ROI. Graph and table results are created for each channel the
		/// first time, then reused. On an exception the remaining channels are dropped.
		/// </summary>
		protected override void CreateOutputs( int multiImageIndex, ROI roi, ROIToChannelInfo Info )
		{
			ArrayList LineList = CreateLineList( roi );

			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			// Records the ROI status seen for this computation.
			Info.LastROISate = roi.SubjectEntry.Status;
			//Information per frame and per ROI

			int numberOfChannels = imageDesc.NumberOfChannels;

			Axis axis = CreateAxis( LineList );

			// Time optimization: max possible value of this channel's resolution (e.g. 4096 for 12 bit data)
			double maxPossibleValue = MaxPossibleValue;

			for( int channelNumber = 0; channelNumber < numberOfChannels; channelNumber++ )
			{
				DMChannelDescription channelDesc = imageDesc.GetChannelDescription( channelNumber );

				// A result pair is created only when the lists are shorter than this channel
				// index; channels are visited in order, so the lists grow one channel at a time.
				if( Info.ChannelGraphResults.Count <= channelNumber )
				{
					Hashtable WantedSelectorMap = new Hashtable();
					string uniqueIDName = roi.UniqueIDName;
					WantedSelectorMap.Add( SelectorName.ROIs, uniqueIDName );
					WantedSelectorMap.Add( SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue( multiImageIndex, channelNumber, false ) );

					ResultObject resObject = Results.CreateResultObject( WantedSelectorMap, CalculatorTypeGraphName );
					resObject.SetSelectorColor( SelectorName.ROIs, roi.ROIColor );
					resObject.SetSelectorColor( SelectorName.Channels, ChannelColorAnalyser.GetChannelColor( m_CurrentSubImage, channelNumber, MultiImageIndex, MultiImageCount ) );
					// Line styles cycle through the first five DashStyle values by channel, e.g.
					// channel 6 gets 6 % 5 = 1, which is Dash.
					resObject.SetSelectorLineStyle( SelectorName.Channels, ( System.Drawing.Drawing2D.DashStyle )( channelNumber % 5 ) );
					Info.ChannelGraphResults.Add( resObject );

					resObject = Results.CreateResultObject( WantedSelectorMap, CalculatorTypeTableName );
					resObject.SetSelectorColor( SelectorName.ROIs, roi.ROIColor );
					resObject.SetSelectorColor( SelectorName.Channels, ChannelColorAnalyser.GetChannelColor( m_CurrentSubImage, channelNumber, MultiImageIndex, MultiImageCount ) );
					Info.ChannelTableResults.Add( resObject );
				}
				ResultObject channelGraphResult = (ResultObject)Info.ChannelGraphResults[channelNumber];
				ResultObject channelTableResult = (ResultObject)Info.ChannelTableResults[channelNumber];

				Graph graph = null;
				Table tbl = null;
				
				try
				{
					// For an image named AutoFocusHS no profile is computed, so null is stored as
					// both the graph and the table.
					if( m_CurrentImage.GetName() != "AutoFocusHS" )
					{
						// Line and polyline ROIs take the line sampler and range ROIs take the
						// range sampler; any other type leaves graph null when AnalyseGraph is
						// called.
						if( ( roi.ROIType & ( LMSDataContainerWrapper.EROIType.ePolyline | LMSDataContainerWrapper.EROIType.eLine ) ) != 0 )
						{
							graph = CalculateLineProfile( axis, LineList, channelNumber, maxPossibleValue );
						}
						else if( ( roi.ROIType & LMSDataContainerWrapper.EROIType.eRange ) != 0 )
						{
							graph = CalculateRangeProfile( axis, LineList, channelNumber, maxPossibleValue );
						}
						// The cast gives null for other ROI kinds, and AnalyseGraph then leaves
						// out the ROI length fields.
						tbl = AnalyseGraph( graph, roi as CommonDataStructures.ROIs.SingleROI );
					}

					if( __bTest )
					{
						string uniqueIDName = roi.UniqueIDName;
						Hashtable WantedSelectorMap = new Hashtable();
						// The memorized copy uses a "mem_" prefixed ROI selector, keeping it apart
						// from the live results.
						WantedSelectorMap.Add( SelectorName.ROIs, "mem_" + uniqueIDName );
						WantedSelectorMap.Add( SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue( multiImageIndex, channelNumber, false ) );

						m_TestMem.Memorize( WantedSelectorMap, new Hashtable(), graph );
					}

					if( __bTestClear )
					{
						m_TestMem.Clear();
					}
				}
				catch( Exception e )
				{
					// The failure is traced, then the result lists are cut back and the channel
					// loop ends.
					DebugTracer tracer = new DebugTracer();
					tracer.Write( e );
					tracer.Trace();

					graph = null;
					tbl = null;
					// On failure the results of this channel and of the later ones, which are
					// skipped, are removed and disposed, so the lists keep matching the channel index.
					for( int later = Info.ChannelGraphResults.Count - 1; later > channelNumber; later-- )
					{
						( (ResultObject)Info.ChannelGraphResults[later] ).Dispose();
						( (ResultObject)Info.ChannelTableResults[later] ).Dispose();
					}
					Info.ChannelGraphResults.RemoveRange( channelNumber, Info.ChannelGraphResults.Count - channelNumber );
					Info.ChannelTableResults.RemoveRange( channelNumber, Info.ChannelTableResults.Count - channelNumber );
					// The current channel's own results are disposed here, after their removal;
					// the loop above disposed only the later indexes.
					channelGraphResult.Dispose();
					channelTableResult.Dispose();
					break;
				}

				// Reached only on success; the channel's results then take this frame's graph and
				// table.
				channelGraphResult.Object = graph;
				channelTableResult.Object = tbl;
			}

		}

		/// <summary>
		/// For each of NumberOfSamplePoints evenly spaced positions from A to B, it reads Width
		/// samples across the line, perpendicular to it. Each sample is bilinear when oversampling
		/// is 1 and nearest-pixel otherwise. The samples are averaged and scaled to physical units,
		/// and AxisPos carries on across segments.
		/// </summary>
		unsafe void SampleLine( LineInfo Info, Graph graph, MemoryAccess MA, int ChannelNumber, double maxValue, ref uint AxisPos )
		{
			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			DMChannelDescription chanDesc = imageDesc.GetChannelDescription( ChannelNumber );
			DMDimensionDescription dimDescX = imageDesc.GetDimDescription( 0 );
			DMDimensionDescription dimDescY = imageDesc.GetDimDescription( 1 );

			uint numberOfSamplePoints = Info.NumberOfSamplePoints;

			// These are the last valid pixel indices, not the pixel counts.
			int imgWidth = (int)dimDescX.NumberOfElements - 1;
			int imgHeight = (int)dimDescY.NumberOfElements - 1;

			double ValueAtPixel0;
			double ValueAtPixel1;
			double ValueAtPixel2;
			double ValueAtPixel3;

			// For analytic math surface methods:
			// Don't calc it again, if it is calc'ed
			int oldX = 200000;
			int oldY = 200000;

			// variables for analytic math surface methods
			ValueAtPixel0 = ValueAtPixel1 = ValueAtPixel2 = ValueAtPixel3 = 0;

			uint BytesPerChannel = chanDesc.Resolution / 8;
			// Example: an 8-bit channel with Min 0 and Max 255 gives 256 levels, so one raw step
			// is worth 255 / 255 = 1.
			Int32 maxValueOfChannel = ( 1 << (int)chanDesc.Resolution );

			double MinThresh = chanDesc.Min;
			double valueInChannelEpsilon = ( chanDesc.Max - chanDesc.Min ) / ( maxValueOfChannel - 1 );

			if( chanDesc.Resolution % 8 > 0 )
				BytesPerChannel++; // e.g. if there are 12 bit channels, 2 bytes per channel has to be used

			// Endpoints are clamped into the pixel grid, from 0 to the last index.
			Info.A.X = Math.Min( Info.A.X, imgWidth );
			Info.A.X = Math.Max( Info.A.X, 0 );
			Info.A.Y = Math.Min( Info.A.Y, imgHeight );
			Info.A.Y = Math.Max( Info.A.Y, 0 );

			Info.B.X = Math.Min( Info.B.X, imgWidth );
			Info.B.X = Math.Max( Info.B.X, 0 );
			Info.B.Y = Math.Min( Info.B.Y, imgHeight );
			Info.B.Y = Math.Max( Info.B.Y, 0 );
			byte* pFrameData = (byte*)MA.GetMemoryPtr();
			{
				// Moves the pointer to this channel's first value in the frame.
				pFrameData += chanDesc.MemoryOffset.BytesInc;

				for( uint idxSample = 0; idxSample < numberOfSamplePoints; ++idxSample )
				{
					double idxSampleDouble = 0;
					if( numberOfSamplePoints > 1 )
					{
						// This is the fraction along the segment: 5 samples give 0, 0.25, 0.5,
						// 0.75 and 1, while a single sample stays at A.
						idxSampleDouble = (double)idxSample / ( numberOfSamplePoints - 1 );
					}

					double ValueSum = 0;
					double lClipOffsetSum = 0;
					// Offsets run across the line; Width 3 gives -1, 0, 1 and Width 4 gives -2 to
					// 1. The loop increment adds each offset's value to lClipOffsetSum.
					for( int lClipOffset = (int)( -Info.Width * 0.5 ); lClipOffset < (int)( -Info.Width * 0.5 ) + Info.Width; lClipOffsetSum += ValueSum, ++lClipOffset )
					{
						double CurrentX = Info.A.X + ( Info.B.X - Info.A.X ) * idxSampleDouble;
						double CurrentY = Info.A.Y + ( Info.B.Y - Info.A.Y ) * idxSampleDouble;


						// (dy, -dx) / length is the unit normal, which shifts the sample sideways
						// by lClipOffset pixels; a zero-length segment is not shifted.
						PointF LineToMove = PointF.Subtract( Info.B, new SizeF( Info.A ) );

						{
							double ln = Math.Sqrt( LineToMove.X * LineToMove.X + LineToMove.Y * LineToMove.Y );
							if( ln > 0 )
							{
								CurrentX += LineToMove.Y / ( ln ) * ( lClipOffset );
								CurrentY -= LineToMove.X / ( ln ) * ( lClipOffset );
							}
						}

						// After clamping and the half-pixel shift, pixel centres sit at .5, so a
						// position of 3.7 becomes 3.2, giving IntX 3 and x_alpha 0.2. The clamp
						// keeps IntX at most the last index minus 1, so the +1 neighbours stay
						// inside the frame.
						CurrentX = Math.Min( CurrentX, imgWidth + 0.5 - 0.00001f );
						CurrentY = Math.Min( CurrentY, imgHeight + 0.5 - 0.00001f );

						CurrentX -= 0.5;
						CurrentY -= 0.5;

						CurrentX = Math.Max( CurrentX, 0 );
						CurrentY = Math.Max( CurrentY, 0 );

						ValueSum = 0;
						if( m_OverSampling.Get() == 1 )
						{
							int IntX = (int)( CurrentX );
							int IntY = (int)( CurrentY );

							double x_alpha = CurrentX - IntX;
							double x__alpha = 1.0 - x_alpha;
							double y_alpha = CurrentY - IntY;
							double y__alpha = 1.0 - y_alpha;

							if( IntX != oldX || IntY != oldY )
							{
								ValueAtPixel0 = ValueAtPixel1 = ValueAtPixel2 = ValueAtPixel3 = 0;

								if( ( IntX ) > -1 && ( IntY ) > -1 && ( IntY ) < imgHeight && ( IntX ) < imgWidth )
								{
									// The byte offset comes from the per-dimension memory
									// increments; the neighbours read are +X, +Y and the diagonal.
									uint Pixel = (uint)( IntX ) * dimDescX.MemoryIncrement.BytesInc + (uint)( IntY ) * dimDescY.MemoryIncrement.BytesInc;
									switch( BytesPerChannel )
									{
										case 1:

											ValueAtPixel0 = *( pFrameData + Pixel );
											ValueAtPixel1 = *( (byte*)( pFrameData + Pixel ) + dimDescX.MemoryIncrement.BytesInc );
											ValueAtPixel2 = *( (byte*)( pFrameData + Pixel ) + dimDescY.MemoryIncrement.BytesInc );
											ValueAtPixel3 = *( (byte*)( pFrameData + Pixel ) + ( dimDescX.MemoryIncrement.BytesInc + dimDescY.MemoryIncrement.BytesInc ) );
											break;
										case 2:
											ValueAtPixel0 = *( (UInt16*)( pFrameData + Pixel ) );
											ValueAtPixel1 = *( (UInt16*)( (byte*)( pFrameData + Pixel ) + dimDescX.MemoryIncrement.BytesInc ) );
											ValueAtPixel2 = *( (UInt16*)( (byte*)( pFrameData + Pixel ) + dimDescY.MemoryIncrement.BytesInc ) );
											ValueAtPixel3 = *( (UInt16*)( (byte*)( pFrameData + Pixel ) + ( dimDescX.MemoryIncrement.BytesInc + dimDescY.MemoryIncrement.BytesInc ) ) );
											break;
									}
								}

							}
							// Bilinear coefficients. Example: corners 10, 20, 30, 40 with both
							// alphas 0.5 give a0=10, a1=10, a2=20, a3=0, so the value is 10 + 5 +
							// 10 = 25.
							double a0 = ( ValueAtPixel0 );
							double a1 = ( ValueAtPixel1 - ValueAtPixel0 );
							double a2 = ( ValueAtPixel2 - ValueAtPixel0 );
							double a3 = ( ValueAtPixel0 - ValueAtPixel1 - ValueAtPixel2 + ValueAtPixel3 );

							ValueSum = a0 + a1 * x_alpha + a2 * y_alpha + a3 * x_alpha * y_alpha;

							oldX = IntX;
							oldY = IntY;
						}
						else
						{
							// Only negative indices are guarded here; the clamp above already
							// bounds the upper side.
							int IntX = (int)( Math.Round( CurrentX ) );
							int IntY = (int)( Math.Round( CurrentY ) );

							//Dont access an image out of memory range !!!
							if( ( IntX ) > -1 && ( IntY ) > -1 )
							{
								uint Pixel = (uint)( IntX ) * dimDescX.MemoryIncrement.BytesInc + (uint)( IntY ) * dimDescY.MemoryIncrement.BytesInc;
								switch( BytesPerChannel )
								{
									case 1:
										ValueSum = *( pFrameData + Pixel );
										break;
									case 2:
										ValueSum = *( (UInt16*)( pFrameData + Pixel ) );
										break;
								}
							}
						}
					}

					GraphValue mValue = new GraphValue();
					mValue.AxisIndex = AxisPos;

					// The raw values across the width are averaged and then scaled. Example: raw
					// 10, 20, 30 with Width 3, Min 0 and a step of 1 give 20.
					mValue.Value = MinThresh + valueInChannelEpsilon * lClipOffsetSum / ( Info.Width );

					unsafe
					{
						if( Double.IsNaN( mValue.Value ) )
						{
							mValue.Value = 0;
						}
					}


					// Relative mode gives a percentage of maxValue, the channel's highest possible
					// value.
					if( CreateRelativeValues )
						mValue.Value = ( mValue.Value / maxValue ) * 100;

					graph.Add( mValue );
					++AxisPos;

				}

			}
		}

		/// <summary>
		/// Samples the column at the smaller X, stepping y from row 0 over the full image height.
		/// With oversampling 1, each value is the integer mean of the pixels spanning the range
		/// width along X; otherwise it is the nearest pixel. A NaN start point adds no values at
		/// all.
		/// </summary>
		unsafe void SampleRange( LineInfo Info, Graph graph, MemoryAccess MA, int ChannelNumber, double maxValue, ref uint AxisPos )
		{
			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			DMChannelDescription chanDesc = imageDesc.GetChannelDescription( ChannelNumber );
			DMDimensionDescription dimDescX = imageDesc.GetDimDescription( 0 );
			DMDimensionDescription dimDescY = imageDesc.GetDimDescription( 1 );

			if( double.IsNaN( Info.A.X ) )
				return;

			uint numberOfSamplePoints = Info.NumberOfSamplePoints;

			float x;
			float y;

			uint BytesPerChannel = chanDesc.Resolution / 8;
			Int32 maxValueOfChannel = ( 1 << (int)chanDesc.Resolution );

			double MinThresh = chanDesc.Min;
			double valueInChannelEpsilon = ( chanDesc.Max - chanDesc.Min ) / ( maxValueOfChannel - 1 );

			if( chanDesc.Resolution % 8 > 0 )
				BytesPerChannel++; // e.g. if there are 12 bit channels, 2 bytes per channel has to be used

			double imgWidth = dimDescX.NumberOfElements;
			double imgHeight = dimDescY.NumberOfElements;




			byte* pFrameData = (byte*)MA.GetMemoryPtr();
			{
				pFrameData += chanDesc.MemoryOffset.BytesInc;

				for( uint idxSample = 0; idxSample < numberOfSamplePoints; ++idxSample )
				{
					if( ( Info.A.X ) < ( Info.B.X ) )
						x = ( Info.A.X );
					else
						x = ( Info.B.X );

					// Example: height 512 with 1024 samples steps y by 0.5, and y never reaches
					// the height.
					y = (float)( dimDescY.NumberOfElements ) * idxSample / numberOfSamplePoints;



					uint value = 0;


					uint Det;

					if( m_OverSampling.Get() == 1 )
					{
						int IntX = (int)( x );
						int IntY = (int)( y );

						//Dont access an image out of memory range !!!
						Det = (uint)Math.Abs( Info.B.X - Info.A.X );
						Det = Math.Max( 1u, Det );

						uint Pixel = (uint)( IntX ) * dimDescX.MemoryIncrement.BytesInc + (uint)( IntY ) * dimDescY.MemoryIncrement.BytesInc;
						switch( BytesPerChannel )
						{
							case 1:
								// Storage order for this mode should be "normal", i.e. offset increment of x >
								// offset increment y so that using uint should be fastest
								for( uint i = 0; i < Det; ++i )
									value += *( (byte*)( pFrameData + Pixel ) + dimDescX.MemoryIncrement.BytesInc * i );
								// Integer division truncates the mean, e.g. a sum of 10 over 4
								// pixels gives 2.
								value /= Det;
								break;

							case 2:
								for( uint i = 0; i < Det; ++i )
									value += *( (UInt16*)( (byte*)( pFrameData + Pixel ) + dimDescX.MemoryIncrement.BytesInc * i ) );
								value /= Det;
								break;
						}
					}
					else
					{
						int IntX = (int)Math.Round( (double)x );
						int IntY = (int)Math.Round( (double)y );

						//Dont access an image out of memory range !!!
						if( ( IntX ) > -1 && ( IntY ) > -1 )
						{
							uint Pixel = (uint)( IntX ) * dimDescX.MemoryIncrement.BytesInc + (uint)( IntY ) * dimDescY.MemoryIncrement.BytesInc;
							switch( BytesPerChannel )
							{
								case 1:
									value = *( pFrameData + Pixel );
									break;
								case 2:
									value = *( (UInt16*)( pFrameData + Pixel ) );
									break;
							}
						}
					}


					GraphValue mValue = new GraphValue();
					mValue.AxisIndex = AxisPos;
					// No averaging across the line here; the single raw value is scaled directly.
					mValue.Value = MinThresh + valueInChannelEpsilon * value;

					if( CreateRelativeValues )
						mValue.Value = ( mValue.Value / maxValue ) * 100;

					graph.Add( mValue );
					++AxisPos;
				}
			}
		}

		/// <summary>
		/// The graph unit is "%" in relative mode; otherwise it is the channel's unit, or an empty
		/// string when that unit is empty.
		/// </summary>
		void SetGraphUnit( Graph graph, DMChannelDescription chanDesc )
		{
			if( CreateRelativeValues )
			{
				graph.Unit = "%";
			}
			else
			{
				if( chanDesc.Unit.Length > 0 )
				{
					graph.Unit = chanDesc.Unit;
				}
				else
				{
					graph.Unit = "";
				}
			}
		}

		/// <summary>
		/// One memory access is opened for all segments and disposed afterwards. The values are
		/// added in segment order, so their AxisIndex follows the axis built by CreateAxis.
		/// </summary>
		Graph CalculateLineProfile( Axis axis, ArrayList LineList, int ChannelNumber, double maxValue )
		{
			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			DMChannelDescription channelDesc = imageDesc.GetChannelDescription( ChannelNumber );
			MemoryAccess MA = m_CurrentSubImage.GetMemory( false );

			Graph resultGraph = new Graph( axis );

			SetGraphUnit( resultGraph, channelDesc );

			// For a "normal" profile graph
			resultGraph.Label = LanguageService.Instance.GetLocalizedString( this.CreateRelativeValues ? "ID_CalculatorLineProfile_RelativeLabel" : "ID_CalculatorLineProfile_Label" );

			uint axisPos = 0;
			foreach( LineInfo Info in LineList )
			{
				SampleLine( Info, resultGraph, MA, ChannelNumber, maxValue, ref axisPos );
			}

			MA.Dispose();

			return resultGraph;
		}

		/// <summary>
		/// Same flow as CalculateLineProfile, but each segment goes through SampleRange.
		/// </summary>
		Graph CalculateRangeProfile( Axis axis, ArrayList LineList, int ChannelNumber, double maxValue )
		{
			DMImageDescription imageDesc = m_CurrentSubImage.GetImageDescription();
			DMChannelDescription channelDesc = imageDesc.GetChannelDescription( ChannelNumber );
			MemoryAccess MA = m_CurrentSubImage.GetMemory( false );

			Graph resultGraph = new Graph( axis );

			SetGraphUnit( resultGraph, channelDesc );

			// For a "normal" profile graph
			resultGraph.Label = LanguageService.Instance.GetLocalizedString( this.CreateRelativeValues ? "ID_CalculatorLineProfile_RelativeLabel" : "ID_CalculatorLineProfile_Label" );

			uint axisPos = 0;
			foreach( LineInfo Info in LineList )
			{
				SampleRange( Info, resultGraph, MA, ChannelNumber, maxValue, ref axisPos );
			}

			MA.Dispose();

			return resultGraph;
		}

		/// <summary>
		/// Fills a line-profile table from GraphAnalyse: amplitudes use the graph unit and
		/// positions use the axis unit. The ROI's own length and pixel count are added only when a
		/// SingleROI and a current image are present.
		/// </summary>
		Table AnalyseGraph( Graph TheGraph, SingleROI roi )
		{
			Table_LineProfile LP = new Table_LineProfile();
			GraphAnalyse Analyse = new GraphAnalyse( TheGraph );

			LMSQuantityConfiguration sysUnits = SystemOfUnits;

			LP.PhysicalLength.SetValue( Analyse.PhysicalLength, TheGraph.Axis.Unit, 1, sysUnits );
			// The pixel count uses the fixed unit "pixel" and 0 in place of the system of units.
			LP.NumberOfPixels.SetValue( (int)Analyse.NumberOfPixels, "pixel", 1, 0 );
			LP.MinAmplitude.SetValue( Analyse.MinAmplitude, TheGraph.Unit, 1, sysUnits );
			LP.MaxAmplitude.SetValue( Analyse.MaxAmplitude, TheGraph.Unit, 1, sysUnits );
			LP.PosMin.SetValue( Analyse.PosMin, TheGraph.Axis.Unit, 1, sysUnits );
			LP.PosMax.SetValue( Analyse.PosMax, TheGraph.Axis.Unit, 1, sysUnits );
			LP.CenterOfMassPos.SetValue( Analyse.CenterOfMassPos, TheGraph.Axis.Unit, 1, sysUnits );
			LP.Mean.SetValue( Analyse.Mean, TheGraph.Unit, 1, sysUnits );
			LP.Variance.SetValue( Analyse.Variance, TheGraph.Unit, 1, sysUnits );
			LP.Average_Deviation.SetValue( Analyse.Average_Deviation, TheGraph.Unit, 1, sysUnits );
			LP.Standard_Deviation.SetValue( Analyse.Standard_Deviation, TheGraph.Unit, 1, sysUnits );
			LP.MaxPeak.SetValue( Analyse.MaxPeak, TheGraph.Unit, 1, sysUnits );
			LP.MaxValley.SetValue( Analyse.MaxValley, TheGraph.Unit, 1, sysUnits );

			if( roi != null && m_CurrentSubImage != null )
			{
				ROIMeasurement ROIMeasure = new ROIMeasurement( roi, m_CurrentSubImage.GetImageDescription(), 1.0 );
				ROIMeasurementResults ROIMeasureResult = ROIMeasure.Calculate();
				LP.RoiLength.SetValue( ROIMeasureResult.LengthWorld.Value, TheGraph.Axis.Unit, 1, sysUnits );
				LP.RoiPixelCount.SetValue( (double)ROIMeasureResult.LengthPixel, "pixel", 1, sysUnits );
			}

			return LP;
		}
		#endregion
	}
}

/*
 * Turns a motion vector field image into two histograms and a statistics table. The calculator
 * looks in the source results for a result whose object is a DMImage. It reads the signed-byte X
 * and Y displacement of every pixel and counts the moving pixels by speed and by direction.
 * Observer callbacks on the source results, the enable entry, the prevent-update entry and the
 * chosen image result trigger a rebuild. Calculate() creates the three output result objects only
 * when an image is present and disposes them when it is not, so Calculate(DMImage) may only run
 * after CreateResultObjects. Table_MotionHistogram is the table type that carries the statistics.
 */
using System;
using System.Collections;
using SoftwarePatterns;
using System.Collections.Generic;
using CommonDataStructures;
using System.Runtime.InteropServices;
using LMSDataContainerWrapper;


namespace Quantification
{



	/* ---------------------------------------------------------------------------------*/
	/*                                                                                  */
	/*                                                                                  */
	/*              CLASS Table_MotionHistogram                                         */
	/*                                                                                  */
	/*                                                                                  */
	/* ---------------------------------------------------------------------------------*/

	class Table_MotionHistogram : CommonDataStructures.Table
	{
		public CommonDataStructures.TableEntry_Common NumberOfPixels;
		public CommonDataStructures.TableEntry_Common NumberOfMotionPixels;
		public CommonDataStructures.TableEntry_Common AreaOfMovement;


		public CommonDataStructures.TableEntry_Common MainDirection;
        public CommonDataStructures.TableEntry_Common MinDirection;
        public CommonDataStructures.TableEntry_Common MaxDirection;
		
		public CommonDataStructures.TableEntry_Common MaxSpeed;
        public CommonDataStructures.TableEntry_Common MinSpeed;
        public CommonDataStructures.TableEntry_Common AverageSpeed;
        public CommonDataStructures.TableEntry_Common StdDevSpeed;

		/* ------------------------Table_MotionHistogram --------------------------------*/

		public Table_MotionHistogram()
			:
			base(1)
		{
            // Each entry is created with its display label; Calculate(DMImage) later fills
            // NumberOfPixels and NumberOfMotionPixels with counts and every other entry with
            // formatted text that carries its unit.
            MinSpeed = CreateCommonEntry("Min Speed", false);
            AverageSpeed = CreateCommonEntry("Mean Speed", false);
            MaxSpeed = CreateCommonEntry("Max Speed", false);
            StdDevSpeed = CreateCommonEntry("Speed Std. Deviation", false);
            MinDirection = CreateCommonEntry("Minimal Direction", false);
            MainDirection = CreateCommonEntry("Main Direction", false);
            MaxDirection = CreateCommonEntry("Maximal Direction", false);
			NumberOfPixels = CreateCommonEntry("Pixel", false);
			NumberOfMotionPixels = CreateCommonEntry("Motion Events", false);
			AreaOfMovement = CreateCommonEntry("Motion Detection Level", false);
        }

	} // class Table_MotionHistogram



	/* ---------------------------------------------------------------------------------*/
	/*                                                                                  */
	/*                                                                                  */
	/*              CLASS CalculatorMotionHistogram                                     */
	/*                                                                                  */
	/*                                                                                  */
	/* ---------------------------------------------------------------------------------*/

	/// <summary>
	/// The Motion Histogram Calculator provides two graphs. One displays the occurence of Motion Events 
	/// as a function of their speed. The other displays the occurence of Motion Events as a function of
	/// their direction. Additionally, a result table contains some statistical motion information.
	/// </summary>
    public class CalculatorMotionHistogram : CalculatorBase
    {

		
		/// <summary>
		/// Collections that receive the speed graph, the direction graph and the table;
		/// m_SourceResults is also where the motion vector field image is looked up.
		/// </summary>
		QuantificationResults m_SpeedResults;
    	QuantificationResults m_DirectionResults;
    	QuantificationResults m_SourceResults;

		/// <summary>
		/// Result holding the vector field image being analysed, or null; its subject entry is
		/// registered with the observer while it is set. The other three are the outputs of this
		/// calculator and are disposed in ResetResultObjects.
		/// </summary>
		ResultObject m_MotionVectorFieldResult = null;
		ResultObject m_SpeedResult = null;
		ResultObject m_DirectionResult = null;
        ResultObject m_TableResult = null;


		ArrayList    m_CreatedObjects = new ArrayList();



		/* -------------------------MotionHistogram(...) --------------------------------*/

    	public CalculatorMotionHistogram( CalculatorSourceData ResourceInfoData
    	               , QuantificationResults SourceResults
    	               // In the case the motion analysis is performed in the quantification settings
                       // dialog, one wants to display live results within the settings dialog as well
                       // as within the viewer area. SpeedResults property allows to set the ResultsCollection
                       // used for display of the results.
                       , QuantificationResults SpeedResults
                       , QuantificationResults DirectionResults
                       , SoftwarePatterns.ITSubjectEntry<bool> preventUpdateEntry
                       = null
                )
			:
			base(ResourceInfoData, preventUpdateEntry, false)
		{
			m_SourceResults = SourceResults;

		    m_SpeedResults = SpeedResults;
		    m_DirectionResults = DirectionResults;
		    
		    m_SpeedResults.SetMaximalPossibleValue("MotionHistogram", 0);
		    m_DirectionResults.SetMaximalPossibleValue("MotionHistogram", 0);


			// A change in the source collection can add or remove the vector field result, so
			// m_Observer_UpdateEvent re-runs the image lookup when this entry changes.
			m_Observer.Register(m_SourceResults.SubjectEntry);
			
			if (m_ResourceInfoData.CalculationEnabledEntry != null) {
				m_Observer.Register(m_ResourceInfoData.CalculationEnabledEntry);
			} // if 


            // Must run after the three collections are assigned, because the lookup reads
            // m_SourceResults and Calculate writes into all three; it also produces the first
            // results at construction time.
            UpdateMotionVectorFieldResult();

		} // MotionHistogram()
		
		
				
		/* -----------------------DisposeFields(..) --------------------------------*/
		
		public override void Dispose() 
		{
            // Disposes the three output objects; the vector field result found in the source
            // collection is not disposed here.
            ResetResultObjects();
			m_SpeedResults = null;
            m_DirectionResults = null;
            m_SourceResults    = null;

            base.Dispose();

		} // Dispose()
		

		/* -------------------------------ResetResultObjects() --------------------------------*/
		/**
		 * Disposes the result objects.
		 */
		void ResetResultObjects() 
		{
			if (m_SpeedResult != null) {
				m_SpeedResult.Dispose();
			} // if 

            // Fields are set to null in every case, so the next CreateResultObjects call builds
            // fresh objects.
            m_SpeedResult = null;

			if (m_DirectionResult != null) {
				m_DirectionResult.Dispose();
			}
            
            m_DirectionResult = null;
            
            
            if (m_TableResult != null) {
                m_TableResult.Dispose();
            }
            m_TableResult = null;
            
        } // ResetResultObject()
		
		
		
		
		
		/* ------------------------CreateResultObjects() --------------------------------*/

		/**
		 * Creates the speed, direction and table result objects if necessary.
		 */
		private void CreateResultObjects() 
		{
            // Every output is selected by channel 0 only. Each object is created once and then
            // reused, so repeated calculations overwrite the Object of the same result rather than
            // adding new ones.
            Hashtable HelpHash = new Hashtable();
            HelpHash.Add(SelectorName.Channels, CreateChannelSelectorValue(0));

	        if (m_SpeedResult ==null)
	            m_SpeedResult = m_SpeedResults.CreateResultObject(HelpHash, "MotionVectorField");


			if (m_DirectionResult == null)
				m_DirectionResult = m_DirectionResults.CreateResultObject(HelpHash, "MotionVectorField");
			

			// The table goes into the source collection next to the vector field;
			// UpdateMotionVectorFieldResult passes over it because its Object is a Table, not a
			// DMImage.
			if (m_TableResult == null)
				m_TableResult = m_SourceResults.CreateResultObject(HelpHash, "MotionVectorField");

		} // CreateResultObjects()





        void UpdateMotionVectorFieldResult() 
        {
            // Unregisters the previous image result before searching, so only one vector field
            // result is observed at a time.
            if (m_MotionVectorFieldResult != null) {
                m_Observer.UnRegister(m_MotionVectorFieldResult.SubjectEntry);
            }
        	m_MotionVectorFieldResult = null;
        	
			// The first result, under an empty selector table, whose Object is a DMImage is taken;
			// if none matches, m_MotionVectorFieldResult stays null and Calculate clears the
			// outputs.
			ArrayList HelpList = m_SourceResults.Select(new Hashtable(), "");
			
			foreach (ResultObject Obj in HelpList) {
				if (Obj.Object is DMImage) {
					m_MotionVectorFieldResult = Obj;
					break;
				} // if
			} // foreach

			if (m_MotionVectorFieldResult != null) {
				m_Observer.Register(m_MotionVectorFieldResult.SubjectEntry);
			} // if 

            Calculate();

        } // UpdateMotionVectorFieldResult() 
        
        
        
		/// <summary>
		/// Expects dimension 0 as X, 1 as Y and 2 as time, with channel 1 holding the Y components;
		/// the X component is read at the element address and the Y component at that address plus
		/// the channel's byte offset.
		/// </summary>
		unsafe void Calculate(DMImage MotionImage) 
		{
			DMImageDescription HelpImageDescription = MotionImage.GetImageDescription();
			DMDimensionDescription XDescription = HelpImageDescription.GetDimDescription(0);
			DMDimensionDescription YDescription = HelpImageDescription.GetDimDescription(1);
			DMDimensionDescription TDescription = HelpImageDescription.GetDimDescription(2);
            
            // Time between two frames: total time length over the number of gaps between frames.
            // For example, a length of 0.1 with 2 frames gives 0.1.
            double FrameInterval = (TDescription.Length / (TDescription.NumberOfElements - 1));
            ulong YComponentOffset = HelpImageDescription.GetChannelDescription(1).MemoryOffset.BytesInc;
            
            SortedList SpeedValues = new SortedList();
            SortedList DirectionValues = new SortedList();
            
            uint Events = 0;
            
            // Denominator for both graphs, counting moving and still pixels alike.
            int TotalPixels = (int)YDescription.NumberOfElements * (int)XDescription.NumberOfElements;
            
            MemoryAccess Memory = MotionImage.GetMemory(false);
            byte* pMotionElement = (byte*)Memory.GetMemoryPtr();
            byte* pMotionLinePtr = pMotionElement;
            
            sbyte* pMoX;
            sbyte* pMoY;
            
            // Each row starts at the previous row start plus the Y byte increment, and each
            // element at the previous one plus the X byte increment, so the walk follows the
            // strides in the description rather than assuming packed data.
            for (uint LineIdx = 0; LineIdx < YDescription.NumberOfElements; LineIdx++)
            {
                pMotionElement = pMotionLinePtr;
                
                for (uint ElementIdx = 0; ElementIdx < XDescription.NumberOfElements; ElementIdx++)
                {
                    pMoX = (sbyte*)pMotionElement;
                    pMoY = (sbyte*)(pMotionElement + YComponentOffset);
                    
                    // Each component is read as a signed byte. A pixel counts as moving only when
                    // one component exceeds 1 pixel in either direction, so vectors with both
                    // components between -1 and 1 are left out.
                    if (Math.Abs(*pMoX) > 1 || Math.Abs(*pMoY) > 1) {
                        
                        
                        // Converts pixel displacement to image units by multiplying with the pixel
                        // size. For example, X length 100 over 200 elements is 0.5 per pixel, so a
                        // displacement of 3 gives 1.5; Y with the same size and -4 gives -2, and
                        // the magnitude is 2.5.
                        double SpeedX = ((*pMoX) * XDescription.Length) / XDescription.NumberOfElements;
                        double SpeedY = ((*pMoY) * YDescription.Length) / YDescription.NumberOfElements;
                        
                        double Speed = Math.Sqrt(SpeedX * SpeedX + SpeedY * SpeedY);

                        // Dividing by the frame interval gives speed per unit time, for example
                        // 2.5 / 0.1 = 25. The exact double is the key, so only identical speeds
                        // share a count.
                        double Key = Speed / FrameInterval;
                        
                        if (!SpeedValues.Contains(Key))
                            SpeedValues[Key] = 0;
                        
                        SpeedValues[Key] = (int)SpeedValues[Key] + 1;
    
                        double Angle = Math.Atan2(SpeedY, SpeedX);
                        // The factor converts radians to degrees, and the cast truncates toward
                        // zero, so atan2(-2, 1.5) of about -53.13 degrees becomes -53; directions
                        // lie in -180..180.
                        int Direction = (int)(Angle*57.29577951308232);

                        if (!DirectionValues.Contains(Direction))
                            DirectionValues[Direction] = 0;
                        
                        DirectionValues[Direction] = (int)DirectionValues[Direction] + 1;

                        Events++;
                    } // if
                    
                    pMotionElement = pMotionElement + XDescription.MemoryIncrement.BytesInc;
                } // for (ulong ElementIdx = 0; ElementIdx < XDescription.NumberOfElements; ElementIdx++)

                pMotionLinePtr = pMotionLinePtr + YDescription.MemoryIncrement.BytesInc;
            } // for (ulong LineIdx = 0; LineIdx < YDescription.NumberOfElements; LineIdx++)
            
            // Releases the memory access once every pixel has been read; the raw pointers are not
            // used after this.
            Memory.Dispose();

            CommonDataStructures.Axis XAxisSpeed = new CommonDataStructures.Axis();

            CommonDataStructures.Graph GraphSpeed = new CommonDataStructures.Graph(XAxisSpeed);
            
            double SpeedRange = 0;
            double YMin = 2000000;
            double YMax = -2000000;
            
            double YMeanSpeed = 0;
            double XNumberMotions = 0;
            double StdDev = 0;
            
            // Compute maximum speed
            
            if (SpeedValues.Count > 0)
            {
                SpeedRange = (double)SpeedValues.GetKeyList()[SpeedValues.Count - 1];
                
                // The histogram range is fixed to 30 pixels per frame step on the coarser axis,
                // not to the measured maximum. When no pixel moved, SpeedRange stays 0, so SpeedBinWidth
                // is 0 and the divisions below give infinities or NaN.
                SpeedRange = Math.Max((30 * XDescription.Length) / (XDescription.NumberOfElements * FrameInterval),
                                      (30 * YDescription.Length) / (YDescription.NumberOfElements * FrameInterval));
            }
            
            // The speed histogram has 40 bins, each SpeedBinWidth wide.
            int ValueCount = 40;
            // With the 30-pixel range, a length of 100 over 200 elements and a 0.1 interval,
            // SpeedRange is 30*100/(200*0.1) = 150, so each of the 40 bins is 3.75 wide.
            double SpeedBinWidth =  (SpeedRange / ValueCount);

            // Bins 0 to 39 are pre-filled with 0.0 so the graph always shows every bin, even those
            // with no events.
            SortedList Values = new SortedList();
            
            // Put all Keys into the sorted list:
            
            for (int Key = 0; Key < ValueCount; Key++)
                Values[Key] = 0.0;
            
            // Assign speed values to speed categories:
            
            foreach (DictionaryEntry entry in SpeedValues)
            {
                // Truncation picks the lower bin, for example 25 / 3.75 = 6.67 goes into bin 6.
                // Speeds at or beyond SpeedRange make keys of 40 or more, which are added as extra
                // bins.
                int Key = (int)((double)entry.Key / SpeedBinWidth);

                if (!Values.Contains(Key))
                    Values[Key] = 0.0;
            
                Values[Key] = (double)Values[Key] + ((int)entry.Value);
            }

            // Calculate the following values:
            //     - maximum and minimum speed
            //     - sum of measured speed values
            //     - number of motion vectors
            //
            
            foreach (DictionaryEntry entry in Values)
            {
                int Key = (int)entry.Key;
                
                // YMin and YMax run over the indices of the bins that hold motion events; the
                // pre-filled empty bins are left out.
                if ((double)entry.Value > 0 && (int)entry.Key < YMin)
                    YMin = (int)(entry.Key);
                
                if ((double)entry.Value > 0 && (int)entry.Key > YMax)
                    YMax = (int)(entry.Key);

                // Sums bin index times count; divided by the event total later, it gives the mean
                // bin index, not the mean of the exact speeds.
                YMeanSpeed += (double)Values[Key] * (int)(entry.Key);
                XNumberMotions += (double)Values[Key];
            }
            
        
            // Calculate standard deviation of measurements by dividing the quadratic
            // sum of deviation from mean value by number of motion vectors:
            
            // YMeanSpeed still holds the weighted sum here.
            double MeanBin = YMeanSpeed / XNumberMotions;
            // Accumulates the count-weighted squared distance of each bin index from MeanBin; the
            // sum is divided by XNumberMotions below, not by one less.
            foreach (DictionaryEntry entry in Values)
            {
                int Key = (int)entry.Key;
                
                StdDev += (double)Values[Key] * ((int)(entry.Key) - MeanBin) * ((int)(entry.Key) - MeanBin);
            }


            // Bin indices are scaled back to speed by the bin width, so mean, deviation, minimum
            // and maximum all refer to lower bin edges. For example, a lowest bin of 6 reports 6 *
            // 3.75 = 22.5.
            YMeanSpeed = (SpeedBinWidth*YMeanSpeed) / XNumberMotions;
            StdDev     = StdDev / XNumberMotions;
            StdDev     = SpeedBinWidth * Math.Sqrt(StdDev);
            
            
            YMin       = SpeedBinWidth*YMin;
            YMax       = SpeedBinWidth*YMax;
            
            // Add all the calculated values to the graph:
            
            foreach (DictionaryEntry entry in Values)
            {
                GraphValue helpGV = new GraphValue();
                
                // Each graph point sits at the lower edge of its bin, and its value is the
                // percentage of all pixels, so 50 events out of 40000 pixels give 0.125.
                helpGV.AxisIndex  = XAxisSpeed.Add(SpeedBinWidth * (int)(entry.Key));
                helpGV.Value      = (100*(double)entry.Value) / TotalPixels;
                
                GraphSpeed.Add(helpGV);
            }
            

            CommonDataStructures.Axis XAxisDirection = new CommonDataStructures.Axis();

            CommonDataStructures.Graph GraphDirection = new CommonDataStructures.Graph(XAxisDirection);

            // Direction bins are pre-filled at -180, -160, ..., 180 in steps of 20, 19 bins in
            // all, with both ends kept as separate bins.
            int DirectionBinWidth = 20;
            
            SortedList DirValues = new SortedList();
            
            // Put all "direction keys" into sorted list:
            
            for (int Key = -180; Key <= 180; Key += DirectionBinWidth)
                DirValues[Key] = 0.0;
              
                
            double XMinDirAngle = 100000;
            double XMaxDirAngle = -100000;
            double MainDirection = 0;
            double XNumberMotionsDir = 0;

            // Assign direction angles to direction categories:
            
            foreach (DictionaryEntry entry in DirectionValues)
            {
                // Rounds to the nearest multiple of 20: -53 / 20 = -2.65 rounds to -3, giving bin
                // -60. Math.Round rounds halves to even by default, so 30 goes to 40 but 50 also
                // goes to 40, and 10 and -10 both go to 0.
                int Key = (int)Math.Round((int)entry.Key/(double)DirectionBinWidth) * DirectionBinWidth;
                
                if (!DirValues.Contains(Key))
                    DirValues[Key] = 0.0;
                
                DirValues[Key] = (double)DirValues[Key] + (int)entry.Value;
                
                // Minimum and maximum use the exact integer angles, not the bins.
                if ((int)entry.Key < XMinDirAngle)
                    XMinDirAngle = (int)entry.Key;
                
                if ((int)entry.Key > XMaxDirAngle)
                    XMaxDirAngle = (int)entry.Key;
                
                
                // Count-weighted arithmetic mean of the signed angles, so one event at 170 and one
                // at -170 average to 0.
                MainDirection   += (double)(int)(entry.Value) * (int)(entry.Key);
                XNumberMotionsDir += (int)(entry.Value);
            }
            
            
            // Calculate the main direction of the found motion vectors:
            
            MainDirection = MainDirection / XNumberMotionsDir;
            
            // Add all values to the graph:
            
            foreach (DictionaryEntry entry in DirValues)
            {
                GraphValue helpGV = new GraphValue();
                
                helpGV.AxisIndex  = XAxisDirection.Add((int)entry.Key);
                // Unlike the speed graph, direction values are a fraction of all pixels, not a
                // percentage.
                helpGV.Value      = (double)entry.Value / TotalPixels;
                
                GraphDirection.Add(helpGV);
            }


			// Add some statistics to the table result:
                        
			Table_MotionHistogram MotionHistogramTable = new Table_MotionHistogram();
            
            ulong NumberOfPixels = XDescription.NumberOfElements*YDescription.NumberOfElements;

            MotionHistogramTable.NumberOfPixels.Set(NumberOfPixels);
            MotionHistogramTable.NumberOfMotionPixels.Set(Events);
            
            // Share of moving pixels as a percentage with two decimals, for example 100 events out
            // of 40000 pixels give "0.25 %".
            double AreaOfMovement = 100 * ((double)Events/(double)NumberOfPixels);
			MotionHistogramTable.AreaOfMovement.Set(AreaOfMovement.ToString("f2")+ " %");
			// Speeds use exponent notation with two decimals, so 22.5 shows as "2.25e+001 m/s".
			MotionHistogramTable.MaxSpeed.Set(YMax.ToString("e2") + " m/s");
    		MotionHistogramTable.MinSpeed.Set(YMin.ToString("e2") + " m/s");
    		MotionHistogramTable.AverageSpeed.Set(YMeanSpeed.ToString("e2") + " m/s");
			MotionHistogramTable.StdDevSpeed.Set(StdDev.ToString("e2")+ "m /s");
			MotionHistogramTable.MainDirection.Set(MainDirection.ToString("f2")+ " °deg");
			MotionHistogramTable.MinDirection.Set(XMinDirAngle.ToString("f2")+ " °deg");
			MotionHistogramTable.MaxDirection.Set(XMaxDirAngle.ToString("f2")+ " °deg");
            
			// All three result objects must exist at this point; Calculate() ensures this by
			// calling CreateResultObjects first.
			m_SpeedResult.Object = GraphSpeed;
			m_DirectionResult.Object = GraphDirection;
			m_TableResult.Object = MotionHistogramTable;
		} // Calculate(DMImage MotionImage)
				
		
		
		
        void Calculate() 
        {
			// Any exception during the lookup or the calculation is written to the debug tracer
			// and swallowed, leaving the outputs as they were at the point of failure.
			try {
                DMImage MotionImage = null;

                if (m_MotionVectorFieldResult != null) 
                    MotionImage = m_MotionVectorFieldResult.Object as DMImage;
                
        		
        		// Without an image the outputs are disposed, so no graph from an earlier image
        		// stays visible.
        		if (MotionImage == null) {
        			ResetResultObjects();
        			return;
        		} // if 
        		
				CreateResultObjects();
        		
        		Calculate(MotionImage);
        		
        	} catch (Exception e) {
        		DebugTracer tracer = new DebugTracer();
        		tracer.Write(e);
        		tracer.Trace();
        	} // catch


		} // Calculate()
		
		/* ---------------------- m_Observer_UpdateEvent(..) ---------------------------*/

		protected override void m_Observer_UpdateEvent(object source, EventArgs e) 
		{
			// Runs when any registered entry changes, including the vector field result's own
			// subject entry, so a new image in the same result is recalculated through the
			// Calculate call below.
			try {

				bool Changed = false;
				

				bool Enabled = true;

				if (m_ResourceInfoData.CalculationEnabledEntry != null) {
					Changed |= m_Observer.HasEntryChanged(m_ResourceInfoData.CalculationEnabledEntry);
					// Calculation is on only when the enable entry is true and the prevent-update
					// entry is false; while it is off, the event is ignored entirely, including
					// source changes.
					Enabled &= m_ResourceInfoData.CalculationEnabledEntry.Get();
				} // if 
				
				if (PreventUpdate != null) {
					Changed |= m_Observer.HasEntryChanged(PreventUpdate);
					Enabled &= !PreventUpdate.Value;
				} // if 

				
				if (!Enabled)
					return;
				
				
				// A change in the source collection, or a flip of either switch, re-runs the image
				// lookup before calculating.
				if (m_Observer.HasEntryChanged(m_SourceResults.SubjectEntry))
					Changed = true;
				
				if (Changed)
            		UpdateMotionVectorFieldResult();
            						
				Calculate();

			} catch (Exception ex) {
				DebugTracer tracer = new DebugTracer();
				tracer.Write(ex);
				tracer.Trace();
			} //catch

		} // m_Observer_UpdateEvent(..)

	} // class CalculatorMotionHistogram

} // namespace Quantification

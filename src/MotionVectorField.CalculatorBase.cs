/*
 * Produces a motion vector field from the image shown in the viewer. The calculator watches the
 * viewer's current image id, its dimension positions, the live-data entry and the enable entry. On
 * an image change it loads the image through the data container factory and cuts out a two-frame
 * sub-image at the current time position; on a position change alone it only cuts the sub-image
 * again. The sub-image is fed to MotionFilter, and the filter's output image becomes the Object of
 * a single result in m_Results.
 */
using System;
using System.Collections;
using SoftwarePatterns;
using CommonDataStructures;
using LMSDataContainerWrapper;
using ImageProcessing;


namespace Quantification
{
	/* ---------------------------------------------------------------------------------*/
	/*                                                                                  */
	/*                                                                                  */
	/*              CLASS CalculatorMotionVectorField                                   */
	/*                                                                                  */
	/*                                                                                  */
	/* ---------------------------------------------------------------------------------*/

	// Computes a motion vector field 
	

    public class CalculatorMotionVectorField : CalculatorBase
    {

        protected QuantificationResults m_Results;
        
        /// <summary>
        /// The loaded viewer image is disposed on reset and in Dispose; m_CurrentSubImage is
        /// derived from it and is only cleared.
        /// </summary>
        protected DMImage m_CurrentImage = null;
        protected IImage  m_CurrentSubImage = null;


		ResultObject m_MotionFieldResult = null;
        ResultObject m_TableResult = null;
        
        protected MotionFilter m_MotionFilter = new MotionFilter();

        /// <summary>
        /// Time value recomputed from the sub-image description on each filter run.
        /// </summary>
        double m_DeltaT = 0;


		/* -------------------------MotionVectorField(...) --------------------------------*/

    	public CalculatorMotionVectorField( CalculatorSourceData ResourceInfoData, QuantificationResults Results
                            , SoftwarePatterns.ITSubjectEntry<bool> preventUpdateEntry = null)
			:
			base(ResourceInfoData, preventUpdateEntry, false)
		{
			m_Results = Results;
            
			m_DeltaT = 0;
			
			// The viewer image and dimension positions are always observed; the live-data and
			// enable entries are observed only when the source data supplies them.
			m_Observer.Register(m_ResourceInfoData.ViewerCurrentImage);
			m_Observer.Register(m_ResourceInfoData.ViewerDimPositions);
			
        	if (m_ResourceInfoData.LiveImageDataCangendEntry != null) {
				m_Observer.Register(m_ResourceInfoData.LiveImageDataCangendEntry);
			} // if 
			
			
			if (m_ResourceInfoData.CalculationEnabledEntry != null) {
				m_Observer.Register(m_ResourceInfoData.CalculationEnabledEntry);
			} // if 


		} // CalculatorMotionVectorField()
		
		
		
		/* ---------------------- Results ---------------------------*/
        
        public QuantificationResults Results
        {
            get
            {
                return m_Results;
            }
        } // Results()
		
				
		/* -----------------------DisposeFields(..) --------------------------------*/
		
		public override void Dispose() 
		{
		    
            // The sub-image reference is dropped before its parent image is disposed.
            m_CurrentSubImage = null;
            
            if (m_CurrentImage != null)
                m_CurrentImage.Dispose();
            
            m_CurrentImage = null;
		    
            base.Dispose();
            
            m_Results = null;
            
            if (m_MotionFieldResult != null) {
                m_MotionFieldResult.Dispose();
            }
            m_MotionFieldResult = null;
                
                
            if (m_TableResult != null) {
                m_TableResult.Dispose();
            }
            m_TableResult = null;
            
                        
            if (m_MotionFilter != null)
                m_MotionFilter.Dispose();
            
            m_MotionFilter = null;
        } // Dispose()
        




		/* -------------------------------ResetSubImage --------------------------------*/

		private void ResetSubImage()
		{
		    // Leaves m_CurrentSubImage null unless every dimension of the image has a viewer
		    // position and the time position has a following frame.
		    m_CurrentSubImage = null;
		    
		    if (m_CurrentImage == null)
		        return;

            DimensionVector<ulong> dimPos = m_ResourceInfoData.ViewerDimPositions.Value;
            
            DMImageDescription iDesc = m_CurrentImage.GetImageDescription();
            
            int nDims = iDesc.NumberOfDimensions;
            
            DMImageDescription newIDesc = (DMImageDescription)iDesc.Clone();
            newIDesc.RemoveAllDimDescriptions();
            
            ulong SubAddr = 0;
            
            bool hasFramePair = false;

            for (int i = 0; i < nDims; ++i)
            {
                DMDimensionDescription DimDesc = iDesc.GetDimDescription(i);
                
                if (!(dimPos.Contains(DimDesc.DimID)))
                    return;
                   
                // The first two dimensions are kept whole as the frame plane; every later
                // dimension is fixed at its viewer position by adding coordinate times byte
                // increment to the start address.
                if (i < 2)
                    newIDesc.AddDimDescription(DimDesc, true);
                else
                {
                    ulong coord = dimPos.Get(DimDesc.DimID);
                    
                    SubAddr += coord * DimDesc.MemoryIncrement.BytesInc;
                
                    if (DimDesc.DimID == EDimIdentifier.EDimT)
                    {
                        hasFramePair = true;
                        
                        // The last frame has no successor: with 10 frames, position 9 gives 9 + 1
                        // >= 10 and no pair. An image without a time dimension also ends with no
                        // pair.
                        if (coord + 1 >= DimDesc.NumberOfElements)
                            hasFramePair = false;
                        
                        // Keeps two frames from the current position and shrinks the length to one
                        // frame interval, so 10 frames over a length of 9 become 2 frames over a
                        // length of 1.
                        DimDesc.Length /= (DimDesc.NumberOfElements - 1);
                        DimDesc.NumberOfElements = 2;

                        newIDesc.AddDimDescription(DimDesc, true);
                    } // if 
                    else
                    {
                        // Non-time dimensions past the first two are not added to the new
                        // description, so the sub-image drops them after the address offset.
                        DimDesc.NumberOfElements = 1;
                    } 
                } // else   
            } // for
            
            if (!hasFramePair)
                return;
            
            m_CurrentSubImage = m_CurrentImage.GetSubImage(SubAddr, newIDesc);
            
		} // ResetSubImage();
		
		
		/* -------------------------------Reset --------------------------------*/

		void Reset() 
		{
			// A DMException while loading is swallowed, after the results and the image have
			// already been cleared.
			try {
        		if (m_MotionFieldResult != null) {
					m_MotionFieldResult.Dispose();
				} // if 
				m_MotionFieldResult = null;
				
                   
                if (m_TableResult != null) {
                    m_TableResult.Dispose();
                }
                m_TableResult = null;

                
				m_CurrentSubImage = null;
				
				if (m_CurrentImage != null)
					m_CurrentImage.Dispose();

				m_CurrentImage = null;
				
				int Id = m_ResourceInfoData.ViewerCurrentImage.Get();
				
				// Id 0 means no image: all state stays cleared, and the update handler returns
				// before filtering.
				if (Id == 0)
					return;
				

				DMObject element = DataContainerClient.Instance().GetFactory().GetElement(Id);
				
				if (element is DMImage) 
				{
					m_CurrentImage = (DMImage)element;
				    
					ResetSubImage();
				} 
				else
				{
					// Elements that are not images are disposed right away, and m_CurrentImage
					// stays null.
					if (element != null)
						element.Dispose();
				} // if 
			} catch (DMException) {

			} // catch		
		} // Reset()




    	protected override void m_Observer_UpdateEvent(object source, EventArgs e) 
        {

            bool Changed = false;


			bool LiveCalculation = false;
			
        	if (m_ResourceInfoData.LiveImageDataCangendEntry != null) {
				LiveCalculation = m_Observer.HasEntryChanged(m_ResourceInfoData.LiveImageDataCangendEntry);
			} // if 

            // Only an image change or a switch change forces a full reload; a position change
            // alone just rebuilds the sub-image.
            Changed |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerCurrentImage);

			bool Enabled = true;
			
			if (m_ResourceInfoData.CalculationEnabledEntry != null) {
				Changed |= m_Observer.HasEntryChanged(m_ResourceInfoData.CalculationEnabledEntry);
				Enabled &= m_ResourceInfoData.CalculationEnabledEntry.Get();
			} // if 
			
			if (PreventUpdate != null) {
				Changed |= m_Observer.HasEntryChanged(PreventUpdate);
				Enabled &= !PreventUpdate.Value;
			} // if 

			
			if (!Enabled)
				return;
			
            
            // A missing image also forces Reset, so each event retries loading while nothing is
            // loaded.
            if (Changed || m_CurrentImage == null)
            {
                Reset();
            }
            else
            {
                if (m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerDimPositions))
                {
                    ResetSubImage();
                    LiveCalculation = true;
                }
            } // else
            
            if (m_CurrentSubImage == null)
                return;

            // The result object is created once, selected by channel 0, and reused; each run
            // replaces its Object.
            if (m_MotionFieldResult == null) {
				Hashtable HelpHashTable = new Hashtable();
                
                HelpHashTable.Add(SelectorName.Channels, CreateChannelSelectorValue(0));
                
            	m_MotionFieldResult = m_Results.CreateResultObject(HelpHashTable, "MotionVectorField");
            } // if 

            DMImageDescription Desc = m_CurrentSubImage.GetImageDescription();
            
            m_MotionFilter.InputImage = m_CurrentSubImage;
            
            MotionFilter.ParameterSet newPars = new MotionFilter.ParameterSet();
            
            // NumberOfElements / 256 is an integer division done before the conversion, so a width
            // of 1024 gives binning 4, 300 gives 1, and 200 gives 0, which Math.Max raises to 1.
            double BinX = Desc.GetDimDescription(0).NumberOfElements / 256;
            double BinY = Desc.GetDimDescription(1).NumberOfElements / 256;
            
            newPars.BinningX = (byte)Math.Max(1, BinX);
            newPars.BinningY = (byte)Math.Max(1, BinY);
            
            m_DeltaT = Desc.GetDimDescription(2).Length / Desc.GetDimDescription(2).NumberOfElements;
            
            m_MotionFilter.Parameters = newPars;

            // Runs only after the input image and parameters are set; the filter's OutputImage
            // then becomes the result's Object.
            m_MotionFilter.GenerateOutputData();
            
            m_MotionFieldResult.Object = m_MotionFilter.OutputImage;
        } // m_Observer_UpdateEvent()
    }


} // namespace Quantification

/*
 * Turns each TextEnum key into display text for the active language, and fills placeholders in
 * that text with caller values. A concrete subclass supplies the dictionary, and the shared static
 * CurrentLanguage holds the instance in use. The one-value and list overloads both reach the
 * placeholder routine, which starts from the plain lookup, so an unknown key gives "???" with no
 * substitution.
 */
namespace LanguageClass
{
	public enum TextEnum
	{
		MWAppName, //Main window
		PlcOpen, //Main window: the PLCopen export
		FIO, SFC, Bess, Unity, Codesys, Text, Json, MWErrorExt_Ext, MWBrowse, MWSourceFiles, //button/label/warning name
		MWDestinationFiles, MWGeneration, MWSimulation, MWOption, MWError, //button/label/warning name
		OptWSave, OptWCancel, OptWLanguage, OptWSplitGrafcet, OptWEdge, //Option window
		WithBESS, WithoutBESS, //Generation
		Display, Settings, GenStart, GenConfig_TypeFile, GenST, GenCoherenceStart, GenIncoherence_TypeFile_theTypeVar_NameVar, //Generation
		GenReplaceCharacter_OldVarName_NewVarName, GenWriting_TypeFile, GenWrited_TypeFile, GenErrWrited_TypeFile, GenErrXML_TypeFile, //Generation
		GenFIOErrModbusTCP, GenSFCErrNoConnection_sequence, GenSFCErrStepSameName, GenSFCErrForcingOrderBracket, GenSFCErrUnknownReference_GrafcetName, //Generation
		GenSFCErrFormat, GenSFCErrTypeOperator_Type_Operator, GenSFCErrNoOutput, GenSFCErrMultipleOutput, GenSFCErrBracket, //Generation
		GenUnityInputsFIOReading, GenUnityOutputsFIOWritting, GenUnitySensor, GenUnityActuator, GenUnityTimer, GenUnityErrOverlap_Type, //Generation
		GenCodesysErrOverlap_IO, //Generation
		IWName, IWText1, IWText2, //Incoherence window
		SimWName, SimWCheck, SimWCompile, SimWConnect, SimWTime, SimWTypeConnection, SimWVariables, SimWCode, SimWVariable, SimWPort, SimWIO, SimWType, SimWValue, SimWForcing, //Simulation
		SimWDisconnected, SimWDirect, SimWModbus, SimWCheckPrg, SimWCheckPrgOK, SimWCompilePrg, SimWCompilePrgOK, SimWStartPLC, SimWStopPLC, //Simulation
		SimConectedClient, SimDisconectedClient, //Client connected or disconnected
		SimErrFIONotConnected, SimErrPort_VarName, SimErrIO_VarName_aIO, SimErrOutputType, SimErrThen, SimErrSqrBracket, SimErrTimer, SimErrType_Oper_Type_RequType, SimUndefinedVar_VarName,
		ErrNonexistentFile_File, ErrEmptyFile_File, ErrUnknown_theTypeUnknown_NameUnknown, //Errors
		Grafcet, MainGrafcet, Step, Transition, Action, Equation, //Grafcet element
		theGrafcet, theStep, theTransition, theAction, //Grafcet element precising
		Input, InputsT_Type, Output, OutputsT_Type, Memory, MemoriesT_Type, Timer, Initial, Edge, //Variable
		theInput, theOutput, theMemory, theTimer, theVariable, //Variable precising
		aInput, aOutput, //Variable precising (Find references)
		OperOr, OperNor, OperAnd, OperNand, OperXor, OperXnor, OperNot, OperRe, OperFe, OperPlus, OperMinus, OperMultiply, OperDivide, //Operator variable
		TypeBool, TypeByte, TypeInt, TypeShort, TypeLong, TypeFloat, TypeDouble, TypeDecimal, TypeTime, TypeNull //Variable type
	}
	
	public abstract class Language
	{
		/// <summary>
		/// Must be filled by the subclass before any ToString call, since every overload reads it
		/// through ContainsKey.
		/// </summary>
		protected System.Collections.Generic.Dictionary<TextEnum, string> TextToString;
		public static Language CurrentLanguage;
		public string ToString(TextEnum text)
		{
			if (TextToString.ContainsKey(text))
			{
				return TextToString[text];
			}
			return "???";
		}

		public string ToString(TextEnum text, string str)
		{
			return ToString(text, new System.Collections.Generic.List<string>() { str });
		}

		public string ToString(TextEnum text, System.Collections.Generic.List<string> listStr)
		{
			// Counts argument positions from 1, so the n-th string replaces the tag {n}.
			int intTag = 1;
			string temp = ToString(text);
			foreach(string str in listStr)
			{
				// Unnumbered {} tags take priority and are filled in order, so "{} to {}" with
				// ["a","b"] gives "a to b".
				if (temp.Contains("{}"))
				{
					int index = temp.IndexOf("{}");
					temp = temp.Substring(0, index) + str + temp.Substring(index + 2, temp.Length - index - 2);
				}
				else if (temp.Contains("{") && temp.Contains("}"))
				{
					// j is the search start; each miss moves it past the last closing brace so the
					// next numbered tag is tried. Example: "{2} then {1}" with ["x","y"] skips {2}
					// for tag 1, yielding "{2} then x", then "y then x".
					int j = 0;
					bool continueW = false;
					while(!continueW)
					{
						int index = temp.IndexOf("{", j);
						int index2 = temp.IndexOf("}", j) + 1;
						try
						{
							if (System.Convert.ToInt32(temp.Substring(index + 1, index2 - index - 2)) == intTag)
							{
								temp = temp.Substring(0, index) + str + temp.Substring(index2, temp.Length - index2);
								continueW = true;
							}
							else
							{
								j = index2;
							}
						}
						catch
						{
							// A failed parse or bad Substring lands here; once no closing brace
							// remains, index2 is 0 and the scan ends, leaving the text unchanged
							// for this argument.
							if(index2 <= 0)
							{
								continueW = true;
							}
							else
							{
								j = index2;
							}
						}
					}
				}
				// Advances even when nothing was replaced, keeping later arguments matched to
				// their own tag numbers.
				intTag++;
			}
			return temp;
		}
	}
}

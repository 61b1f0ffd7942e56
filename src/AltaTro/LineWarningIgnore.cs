/*
 * Revit failure preprocessor that deletes the inaccurate line, sketch-line and curve-based family
 * warnings from each failure batch. It leaves every other message alone and returns Continue so
 * the transaction goes on.
 */
using Autodesk.Revit.DB;

namespace AltaTro {
    public class LineWarningIgnore : IFailuresPreprocessor {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa) {
            var coll = fa.GetFailureMessages();
            foreach(FailureMessageAccessor msg in coll) {
                FailureDefinitionId id = msg.GetFailureDefinitionId();
                // line overlaps
                if (id == BuiltInFailures.InaccurateFailures.InaccurateLine || id == BuiltInFailures.InaccurateFailures.InaccurateSketchLine || id == BuiltInFailures.InaccurateFailures.InaccurateCurveBasedFamily)
                    fa.DeleteWarning(msg);
            }
            return FailureProcessingResult.Continue;
        }
    }
}

/*
 * Builds the transition named by the transition-type parameter (alpha, alphavideo or move, matched
 * case-sensitively) and hands it the same parameters. Null parameters, a missing type or an
 * unknown name all give an alpha transition.
 */
using QuareRix.Base.Scripts.Common;

namespace QuareRix.Base.Scripts.Transitions
{
    public static class TransitionFactory
    {
        public static ATransition CreateTransition(URLQueryData _parameters)
        {
            string lTransitionType;
            if(_parameters == null || !_parameters.TryGetParameterValue("transition-type", out lTransitionType)) {
                lTransitionType = "alpha";
            }
		
            switch (lTransitionType) {
                case "alpha": return new AlphaTransition(_parameters);
                case "alphavideo": return new AlphaVideoTransition(_parameters);
                case "move": return new MoveTransition(_parameters);
            }
		
            return new AlphaTransition(_parameters);
        }
    }
}

/*
 * Static helpers for template commands: a colour-function test, and fade time conversions through
 * a shared index. On the value scale the index is the ValueFadeIn number clamped to 0..20; on the
 * colour scale seven steps are indexed 0..6. So CEnum2Index(Index2CEnum(i)) returns i for i in
 * 0..6, while value indexes above 6 fold onto the last colour step. ToColorFuncList turns device
 * sub-type flags into pairs of function and description.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// 
    /// </summary>
    public static class TplUtils
    {
        public static bool IsColourFunc(this TplFunc theFunction)
        {
            // Codes above 3 are colour functions; TplCmd uses the same threshold written as
            // (byte)func >= 4.
            return 3 < (byte)theFunction;
        }

        /// <summary>
        /// 
        /// </summary>
        public static ValueFadeIn Index2VEnum(int TheIndex)
        {
            // Clamped to 0..20 and cast, e.g. 25 gives (ValueFadeIn)20 and -3 gives
            // (ValueFadeIn)0.
            if (TheIndex > 20)
            {
                TheIndex = 20;
            }
            if (TheIndex < 0)
            {
                TheIndex = 0;
            }
            return (ValueFadeIn)TheIndex;
        }

        /// <summary>
        /// 
        /// </summary>
        public static ColourFadeIn Index2CEnum(int TheIndex)
        {
            // Indexes above 6 become CFadeIn90, and 0 or any negative index falls to CFadeIn1.
            if (TheIndex > 6)
            {
                TheIndex = 6;
            }
            switch (TheIndex)
            {
                case 1:
                    {
                        return ColourFadeIn.CFadeIn5;
                    }
                case 2:
                    {
                        return ColourFadeIn.CFadeIn10;
                    }
                case 3:
                    {
                        return ColourFadeIn.CFadeIn20;
                    }
                case 4:
                    {
                        return ColourFadeIn.CFadeIn30;
                    }
                case 5:
                    {
                        return ColourFadeIn.CFadeIn60;
                    }
                case 6:
                    {
                        return ColourFadeIn.CFadeIn90;
                    }
                default:
                    {
                        return ColourFadeIn.CFadeIn1;
                    }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static int VEnum2Index(ValueFadeIn TheEnum)
        {
            // The value index is simply the enum's number.
            return (int)TheEnum;
        }  
        
        /// <summary>
        /// 
        /// </summary>
        public static int CEnum2Index(ColourFadeIn TheEnum)
        {
            // Any value other than the six listed, CFadeIn1 included, gives index 0.
            switch (TheEnum)
            {
                case ColourFadeIn.CFadeIn5:
                    {
                        return 1;
                    }
                case ColourFadeIn.CFadeIn10:
                    {
                        return 2;
                    }
                case ColourFadeIn.CFadeIn20:
                    {
                        return 3;
                    }
                case ColourFadeIn.CFadeIn30:
                    {
                        return 4;
                    }
                case ColourFadeIn.CFadeIn60:
                    {
                        return 5;
                    }
                case ColourFadeIn.CFadeIn90:
                    {
                        return 6;
                    }
                default:
                    {
                        return 0;
                    }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static IList ToColorFuncList(DevECG.SubTypeFlags TheFlags)
        {
            // A flag adds its entry only when all of its bits are set; entries come in the order
            // ColourTemp, ColourXY, ColourRGBW, and no matching flag gives an empty list.
            ArrayList ItemsList = new ArrayList();
            if ((TheFlags & DevECG.SubTypeFlags.TC) == DevECG.SubTypeFlags.TC)
            {
                ItemsList.Add(new KeyValuePair<TplFunc, string>(TplFunc.ColourTemp, TplFunc.ColourTemp.GetEnumDescription()));
            }
            if ((TheFlags & DevECG.SubTypeFlags.XY) == DevECG.SubTypeFlags.XY)
            {
                ItemsList.Add(new KeyValuePair<TplFunc, string>(TplFunc.ColourXY, TplFunc.ColourXY.GetEnumDescription()));
            }
            if ((TheFlags & DevECG.SubTypeFlags.RGBW) == DevECG.SubTypeFlags.RGBW)
            {
                ItemsList.Add(new KeyValuePair<TplFunc, string>(TplFunc.ColourRGBW, TplFunc.ColourRGBW.GetEnumDescription()));
            }
            return ItemsList;            
        }
    }
}

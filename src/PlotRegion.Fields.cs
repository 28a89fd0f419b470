using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;

namespace TalviMex.Controls
{
    public partial class PlotRegion
    {
        #region Fields

        /// <summary>
        /// Index of the animation step shown; -1 before the first.
        /// </summary>
        Int32 vertexIndex;

        /// <summary>
        /// Names of the vector definitions that can drive the animation.
        /// </summary>
        List<String> possibleSteps;

        /// <summary>
        /// Saved view: rotation in degrees and translation in pixels.
        /// </summary>
        Int32 rotate_x, rotate_y, rotate_z, transpose_x, transpose_y, transpose_z;

        /// <summary>
        /// Saved view: scale factors.
        /// </summary>
        Double scale_x, scale_y, scale_z;

        /// <summary>
        /// Animation frames per second.
        /// </summary>
        Int32 frameRate;

        /// <summary>
        /// Passes of the animation before it stops; 0 and -1 never stop.
        /// </summary>
        Int32 Repeat;

        /// <summary>
        /// Name of the vector definition that drives the animation.
        /// </summary>
        String currentAnimationStep;

        /// <summary>
        /// Whether the saved view waits to be applied by the next evaluation.
        /// </summary>
        Boolean prefs;

        /// <summary>
        /// Whether the timer handler is attached.
        /// </summary>
        Boolean animatorSubscribed;

        /// <summary>
        /// Frames shown since the animation started.
        /// </summary>
        Int32 realSteps;

        /// <summary>
        /// The frames of a 2D animation.
        /// </summary>
        Vertex2D[][][] vertexes2D;

        /// <summary>
        /// The frames of a 3D animation.
        /// </summary>
        Vertex3D[][][,] vertexes3D;

        /// <summary>
        /// Pixels per unit of the 3D scene.
        /// </summary>
        Int32 Large;

        /// <summary>
        /// Half the sampled range of a 3D surface in x and y.
        /// </summary>
        Point Accuracy;

        /// <summary>
        /// The timer shared by all plot regions.
        /// </summary>
        internal static Timer animaTimer;

        /// <summary>
        /// Tick counter shared by all plot regions.
        /// </summary>
        internal static Int32 animaStep;

        #endregion
    }
}

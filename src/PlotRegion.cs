/*
 * Evaluates the region's expression into plot geometry and draws it on a canvas that holds the
 * view transform. The geometry can be 2D curves, matrix rows as points or text labels, or 3D
 * surfaces. OnEvaluation is the entry point: it saves or restores the view, registers x, y and
 * optionally t as free variables, and calls FunctionLoader2D or FunctionLoader3D, which split a
 * system and sample each part. When the animate property names a vector definition, one frame is
 * computed per element, and a static timer shared by every region steps through the frames. View
 * state is kept both on the canvas and in fields, and the prefs flag decides which copy wins.
 */
using TalviMex.Drawing;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Timers;
using Expr = TalviMex.Math.Numeric.Expression;

namespace TalviMex.Controls
{
    /// <summary>
    /// Provides a control for an edit region that can contain a
    /// two-dimensional plot, a three-dimensional plot, or a table.
    /// </summary>
    public partial class PlotRegion : RegionHolder<Renderer>
    {
        #region UI properties

        /// <summary>
        /// Internal flag that selects drawing of the grid.
        /// </summary>
        internal bool DrawGrid {
            set {
                canv.DrawGrid = value;
                // The canvas is redrawn immediately, so setting this flag while loading, as
                // FromXml does, also repaints.
                RefreshCanvas();
            }
            get {
                return canv.DrawGrid;
            }
        }

        /// <summary>
        /// Internal flag that selects drawing of the axes on the plot.
        /// </summary>
        internal bool DrawAxes {
            set {
                canv.DrawAxes = value;
                // Like DrawGrid, this setter repaints at once instead of waiting for the next
                // evaluation.
                RefreshCanvas();
            }
            get {
                return canv.DrawAxes;
            }
        }

        /// <summary>
        /// Internal property for accessing the type of plot currently
        /// used within the plot region (0 = 2D plot; 1 = 3D plot)
        /// </summary>
        internal PlotType PType {
            set {
                // Unlike the grid and axes setters, this neither resets the view nor refreshes, so
                // callers such as OnCommandSend and FromXml follow it with Reset and a refresh or
                // an evaluation.
                canv.PType = value;
            }
            get {
                return canv.PType;
            }
        }

        /// <summary>
        /// Internal property for accessing the current rendering type
        /// for the plot region. This selects whether a plot is rendered
        /// as points or lines.
        /// </summary>
        RenderType RType {
            set {
                // Nothing is redrawn here; OnCommandSend refreshes and invalidates the canvas
                // itself after changing the render type.
                canv.RType = value;
            }
            get {
                return canv.RType;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionProfile"></param>
        public PlotRegion(SessionProfile sessionProfile)
          : base(sessionProfile)
        {
            // -1 means no animation frame is shown yet, so the first ShowNextStep(true) moves to
            // index 0.
            vertexIndex = -1;
            possibleSteps = new List<String>();

            // These fields are the saved view; Init calls Reset(false), which copies them onto the
            // canvas, so they must be set before Init runs.
            rotate_x = 0;
            rotate_y = 0;
            rotate_z = 0;
            transpose_x = 0;
            transpose_y = 0;
            transpose_z = 0;
            scale_x = 1.0;
            scale_y = 1.0;
            scale_z = 1.0;
            // Frames per second for animation playback; animaTimer_Tick turns it into a count of
            // timer ticks per step.
            frameRate = 20;
            // Zero means the animation repeats without stopping; a positive value is the number of
            // full passes.
            Repeat = 0;
            currentAnimationStep = null;

            Init();
        }

        /// <summary>
        /// Constructs a plot region by cloning other plot region.
        /// </summary>
        public PlotRegion(PlotRegion value)
          : base(value)
        {
            vertexIndex = -1;
            possibleSteps = new List<String>();

            // prefs = true makes the first evaluation of the copy apply the copied view instead of
            // overwriting it with the canvas's zeroed one.
            prefs = true;
            // The view is read from the source's canvas, not from its saved fields, so any
            // rotation or zoom made on screen since the last evaluation is carried over.
            rotate_x = value.canv.rotate_x;
            rotate_y = value.canv.rotate_y;
            rotate_z = value.canv.rotate_z;
            transpose_x = value.canv.transpose_x;
            transpose_y = value.canv.transpose_y;
            transpose_z = value.canv.transpose_z;
            scale_x = value.canv.scale_x;
            scale_y = value.canv.scale_y;
            scale_z = value.canv.scale_z;
            frameRate = value.frameRate;
            Repeat = value.Repeat;
            // The strings are shared, so both regions animate over the same named definition.
            currentAnimationStep = value.currentAnimationStep;

            Init();
        }

        /// <summary>
        /// Initializes the plot region.
        /// </summary>
        void Init()
        {
            // Empty frame arrays mean no animation; CheckVertexIndex returns false for them, so
            // ShowNextStep does nothing until an evaluation fills them.
            vertexes2D = new Vertex2D[0][][];
            vertexes3D = new Vertex3D[0][][,];

            // The timer interval does not 
            // accurately reflect actual frame rate.

            animaTimer.Interval = 10; // Approximately 100 FPS, maxFrameRate
            // The timer is static, so each new region sets the same interval and enables the same
            // timer again.
            animaTimer.Enabled = true;

            // Large scales every 3D coordinate, and Accuracy gives the half-width of the 3D
            // sampling grid: with 7 the surface is sampled for x and y from -7 to 7.
            Large = 10;
            Accuracy = new Point(7, 7);
            canv.GridSize = 25;
            canv.Color_Plot = Color.Blue;

            // Copies the saved view fields onto the canvas and sets the centre and axes for the
            // current plot type before the first draw.
            Reset(false);
            canv.Refresh();
        }

        #endregion

        #region Animation

        /// <summary>
        /// Subscribes animation timer and starts animation sequence.
        /// </summary>
        internal void SubscribeAnimator()
        {
            // Counting restarts from the current position, so a sequence that resumes at index 3
            // has already counted four steps toward the Repeat limit.
            realSteps = vertexIndex + 1;
            // The flag keeps the handler from being added twice, which would advance the animation
            // twice per tick.
            if (!animatorSubscribed) {
                animatorSubscribed = true;
                animaTimer.Elapsed += new ElapsedEventHandler(animaTimer_Tick);
            }
        }

        /// <summary>
        /// Unsubscribes animation timer and stops animation sequence.
        /// </summary>
        internal void UnsubscribeAnimator()
        {
            if (animatorSubscribed) {
                // A new delegate built from the same instance and method compares equal to the one
                // that was added, so this removes the earlier subscription.
                animaTimer.Elapsed -= new ElapsedEventHandler(animaTimer_Tick);
                animatorSubscribed = false;
            }
        }

        /// <summary>
        /// Moves the animation cursor on next step if timeout has expired.
        /// </summary>
        void animaTimer_Tick(object sender, ElapsedEventArgs e)
        {
            // Once the region can no longer be evaluated, the handler detaches itself, so the
            // shared timer stops driving this region.
            if (!Evaluable) {
                UnsubscribeAnimator();
                return;
            }

            // animaStep is static and shared by every region, so the frame check is a divisibility
            // test on it. With the 10 ms interval and a frame rate of 20, the divisor is 1000 / 10
            // / 20 = 5, so roughly every fifth tick advances a step. A divisor that is not a whole
            // number (for example 3.33… for a frame rate of 30) is rounded to whole ticks, and is
            // never less than one tick.
            if ((animaStep % System.Math.Max(1, System.Math.Round((1000.0 / animaTimer.Interval) / frameRate))) != 0) {
                return;
            }
            // Repeat counts whole passes through the sequence. With 8 steps and Repeat = 2,
            // playback stops after realSteps reaches 16. Zero or -1 means this check is skipped and
            // the animation never stops on its own.
            if ((Repeat > 0) && (realSteps >= (((PType == PlotType.Plot2D) ? vertexes2D.Length : vertexes3D.Length) * Repeat))) {
                // The position is cleared before unsubscribing, so a later SubscribeAnimator
                // starts the sequence from the first frame with a zero count.
                realSteps = 0;
                vertexIndex = -1;
                UnsubscribeAnimator();
                if (Repeat != -1) {
                    return; // Repeat == -1 — infinitely repeat the "animation"
                }
            }
            // Each accepted tick advances exactly one frame and repaints.
            ShowNextStep(true);
        }

        /// <summary>
        /// Switches to the next or the previous step of animation sequence.
        /// </summary>
        internal void ShowNextStep(Boolean forward)
        {
            // The previous index is kept so that a missing frame can be skipped without losing the
            // current position.
            Int32 old = vertexIndex;
            // Moving backward from index 0 gives -1, which CheckVertexIndex then wraps to the last
            // frame.
            vertexIndex += forward ? 1 : -1;

            // CheckVertexIndex wraps the index at both ends: past the last step it goes to 0, and
            // below 0 it goes to the last step. It returns false only when the array of the current
            // plot type holds no steps.
            if (!CheckVertexIndex()) { // Null pointer control and simple defence from bad values
                return;
            }
            if (PType == PlotType.Plot2D) {
                // A frame can be null when its FunctionLoader2D call returned null, for example
                // after an undefined-variable error.
                if (vertexes2D[vertexIndex] == null) {
                    vertexIndex = old;
                    return; // this situaction must not take place, ignore it, leaving the previos value
                }
                // The canvas draws whatever array it is given, so showing a frame only means
                // swapping this reference.
                canv.v2d = vertexes2D[vertexIndex];
            } else if (PType == PlotType.Plot3D) {
                if (vertexes3D[vertexIndex] == null) {
                    vertexIndex = old;
                    return; // this situaction must not take place, ignore it, leaving the previos value
                }
                canv.v3d = vertexes3D[vertexIndex];
            }
            RefreshCanvas();
            // Only frames that are actually shown count toward the Repeat limit in
            // animaTimer_Tick.
            realSteps++;
        } 

        #endregion

        #region Overrides

        /// <summary>
        /// Releases resources used by the class instance. This includes 
        /// disposal of objects retained by this instance.
        /// </summary>
        public override void Dispose()
        {
            // The handler is removed even if animatorSubscribed is false; removing a delegate that
            // is not attached leaves the event unchanged.
            animaTimer.Elapsed -= new ElapsedEventHandler(animaTimer_Tick);
            base.Dispose();
        }

        /// <summary>
        /// Refreshes both this plot and its canvas.
        /// </summary>
        internal void RefreshCanvas()
        {
            // The order is refresh, then Actualize, then Invalidate; the last call requests a
            // repaint of the control.
            canv.Refresh();
            canv.Actualize();
            canv.Invalidate();
        }

        /// <summary>
        /// Handles the needed command.
        /// </summary>
        public override void OnCommandSend(String value)
        {
            if (value.StartsWith("PLOT")) {     // Context menu for PlotRegion
                // The exact commands PLOT3|0 and PLOT3|1 are matched first and only reset the
                // view; any other PLOT3 value falls through to the branch below, which triggers a
                // new evaluation.
                if (value == "PLOT3|0") {       // Switch plot type
                    canv.PType = PlotType.Plot2D;
                    Reset(false);
                    RefreshCanvas();
                }
                else if (value == "PLOT3|1") {  // Switch plot type
                    canv.PType = PlotType.Plot3D;
                    Reset(false);
                    // Entering 3D mode always applies the same starting rotation, which
                    // OnEvaluation also uses when there is no saved view.
                    canv.Rotate(-100, 10, -2);
                    RefreshCanvas();
                }
                else if (value.StartsWith("PLOT1")) {
                    // The text after the bar is parsed as an integer and cast to the enum, so a
                    // value outside the enum is stored as is and a missing bar throws.
                    canv.RType = (RenderType)Convert.ToInt32(value.Split(new char[] { '|' })[1]);
                    canv.Refresh();
                    canv.Invalidate();
                }
                else if (value.StartsWith("PLOT2")) {
                    // This sets how mouse gestures act on the plot; only the canvas is refreshed,
                    // because the geometry is unchanged.
                    canv.METype = (MouseEventType)Convert.ToInt32(value.Split(new char[] { '|' })[1]);
                    canv.Refresh();
                }
                else if (value.StartsWith("PLOT3")) {
                    Int32 mode = Convert.ToInt32(value.Split(new char[] { '|' })[1]);
                    canv.PType = (PlotType)mode;
                    RequestEvaluation(false);
                }
                else if (value.StartsWith("PLOT5")) { // Reset
                    // With prefs false, OnEvaluation copies the zeroed canvas view into the saved
                    // fields instead of restoring the old view, so the reset persists.
                    prefs = false;
                    Reset(true);
                    RequestEvaluation(false);
                }
            }
            else {
                // Commands that do not start with PLOT go to the base region; any other PLOT
                // command is ignored here.
                base.OnCommandSend(value);
            }
        }

        #endregion

        /// <summary>
        /// Calculates the vertices as a matrix.
        /// </summary>
        Vertex2D[][] Calculate2DPointsMat(Entry newIMG, TNumber newTn, Store store, Int32 Width, Int32 Height, Double dx, Double dy, Double startX, Double startY)
        {
            // The result always has one curve; its array holds one vertex per matrix row.
            Vertex2D[][] res = new Vertex2D[1][];

            try {
                TMatrix TM;
                // A value already computed by FunctionLoader2D is reused, so the matrix is not
                // evaluated twice.
                if (newTn != null) {
                    TM = (TMatrix)newTn;
                }
                else {
                    TM = (TMatrix)Computation.NumericCalculation(newIMG, store);
                }

                // Rows are filled from the last to the first, and any row that is skipped stays
                // null and is not drawn.
                res[0] = new Vertex2D[TM.GetLength(0)];
                // With two columns each row is a point. The same mapping as Calculate2DPoints is
                // used: with dx = 0.1, startX = -20 and Width = 400, x = 0 maps to 200 - 400 =
                // -200.
                if (TM.GetLength(1) == 2) {
                    for (Int32 count = TM.GetLength(0) - 1; count >= 0; count--) {
                        Double x = TM[count, 0].obj.ToDouble();
                        Double y = TM[count, 1].obj.ToDouble();
                        if (Double.IsNaN(x) || Double.IsNaN(y)) {
                            // Unlike other failures in this method, this error reaches the caller,
                            // because GeneralException is rethrown below.
                            throw new GeneralException(Errors.IllegalArgument);
                        }
                        res[0][count] = new Vertex2D((x - startX) / dx - Width, (y - startY) / dy - Height);
                    }
                }
                else if (TM.GetLength(1) >= 3) {
                    for (Int32 count = TM.GetLength(0) - 1; count >= 0; count--) {
                        // With three or more columns only rows whose third cell is text are used,
                        // and each becomes a text label at that position; rows with a numeric
                        // third cell stay null.
                        if (TM[count, 2].obj is TDouble && ((TDouble)TM[count, 2].obj).isText) {
                            Vertex2DText v2D = new Vertex2DText(
                              (TM[count, 0].obj.ToDouble() - startX) / dx - Width,
                              (TM[count, 1].obj.ToDouble() - startY) / dy - Height,
                              ((TDouble)TM[count, 2].obj).Text);

                            if (TM.GetLength(1) >= 4) {
                                v2D.FontHeight = (Single)TM[count, 3].obj.ToDouble();
                                // A font height below one is replaced by Single.MinValue instead
                                // of being kept as given.
                                if (v2D.FontHeight < 1.0f) {
                                    v2D.FontHeight = Single.MinValue;
                                }
                            }
                            if (TM.GetLength(1) >= 5) {
                                Color clr;
                                BaseEntry color = TM[count, 4].obj;
                                // A color may be given as a name in text, or as a number that is
                                // read as an ARGB integer.
                                if (color is TDouble && ((TDouble)color).isText) {
                                    clr = TalviMex.Drawing.Graphics.GetColorByName(TermsConverter.DecodeText(((TDouble)color).Text));
                                }
                                else {
                                    clr = Color.FromArgb((Int32)color.ToDouble());
                                }
                                v2D.TextColor = clr;
                            }

                            res[0][count] = v2D;
                        }
                    }
                }
                else {
                    // A matrix with one column gives no drawable curve, so the single slot is
                    // null.
                    res[0] = null;
                }
            }
            catch (TalviMex.Manager.GeneralException) {
                // GeneralException passes on to the caller, while every other exception is
                // swallowed and the partly filled result is returned.
                throw;
            }
            catch (Exception) {
            }

            return res;
        }

        /// <summary>
        /// Calculates the vertices of a 2D plot for the specified entry.
        /// </summary>
        /// <param name="newIMG">Expression or vector.</param>
        /// <param name="tempResult">Reference on result (can be null).</param>
        /// <param name="store">Store of parameters and their values.</param>
        /// <param name="Width"></param>
        /// <param name="Height"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <returns>The documented vertices.</returns>
        Vertex2D[][] Calculate2DPoints(Entry newIMG, TNumber tempResult, Store store, Int32 Width, Int32 Height, Double dx, Double dy, Double startX, Double startY)
        {
            // The result has one array per curve and Width + 1 samples per curve, one for each
            // pixel column from the left edge to the right.
            Vertex2D[][] res;
            Double startXl = startX;
            Double y;
            Int32 i;
            // lenE is the number of curves; a single expression gives one.
            Int32 lenE = 1;
            try {
                // The first evaluation only counts the curves: a system yields one curve per
                // equation.
                if (tempResult == null) {
                    tempResult = Expr.Calculate(newIMG, store);
                }
                if (tempResult.obj is TSystem) {
                    lenE = ((TSystem)tempResult.obj).matrix.Length;
                }
            }
            catch {
                // If evaluation fails, the count comes from the expression's shape instead: a
                // system operator has one curve for each item except the last two, and ± or ∓
                // gives two curves.
                if (newIMG.Type == TermType.Operator && newIMG.Text == Functions.Sys) {
                    lenE = newIMG.Items.Length - 2;
                }
                else if (newIMG.Type == TermType.Functional) {
                    if ((newIMG.Text == "±") || (newIMG.Text == "∓")) {
                        lenE = 2;
                    }
                }
            }

            Double[] tx = new Double[lenE];
            Double[] ty = new Double[lenE];
            Double[] ty2 = new Double[lenE];
            res = new Vertex2D[lenE][];
            for (i = lenE - 1; i >= 0; i--) {
                res[i] = new Vertex2D[Width + 1];
            }

            // x is added as a definition and overwritten for every sample; the finally block below
            // removes it even when an exception leaves the loop.
            Int32 index = store.AppendDefinition("x", new Term[0], new Entry("x"));
            try {
                for (i = 0; i <= Width; i++) {
                    // The current x is written as text and placed in the store, so the expression
                    // sees each sample as an ordinary number.
                    String strStart = MathMethods.LongNumber(startXl);
                    store.UpdateAt(index, new Entry(strStart));
                    y = Double.NaN;
                    try {
                        tempResult = Computation.NumericCalculation(newIMG, store);
                        for (Int32 lenE_ = lenE - 1; lenE_ >= 0; lenE_--) {
                            if (lenE == 1) {
                                y = tempResult.obj.ToDouble();
                            }
                            else {
                                y = ((TSystem)tempResult.obj).matrix[lenE_].obj.ToDouble();
                            }

                            // Screen x runs from -Width at the first sample to 0 at the last. For
                            // example, with startX = -20, dx = 0.1 and Width = 400, x = 0 gives
                            // 200 - 400 = -200.
                            tx[lenE_] = (startXl - startX) / dx - Width;
                            // With startY = -15, dy = 0.1 and Height = 300, y = 0 maps to 150 -
                            // 300 = -150.
                            ty[lenE_] = (y - startY) / dy - Height;
                            // A jump of more than the whole plot height between neighbouring
                            // samples is treated as a break, such as a pole of tan(x), so no line
                            // joins the two pieces.
                            if ((i != 0) && (System.Math.Abs(ty[lenE_] - ty2[lenE_]) > Height)) {
                                ty[lenE_] = Double.NaN;
                            }
                            // Points outside the Int16 range are dropped as well as NaN and
                            // infinite ones, leaving gaps that the canvas does not draw.
                            if (Double.IsNaN(ty[lenE_]) || Double.IsInfinity(ty[lenE_]) || (ty[lenE_] > Int16.MaxValue) || (ty[lenE_] < Int16.MinValue)) {
                                res[lenE_][i] = null;
                            }
                            else {
                                res[lenE_][i] = new Vertex2D(tx[lenE_], ty[lenE_]);
                            }
                            // The previous y is stored even when it is NaN; a comparison with NaN
                            // is false, so the sample after a gap is never broken again.
                            ty2[lenE_] = ty[lenE_];
                        }
                    }
                    catch (EmptyPlaceholderException pe) {
                        // An empty placeholder stops the whole plot and shows the error, instead
                        // of leaving a gap.
                        ShowError(pe, Term.Empty);
                        return null;
                    }
                    catch (System.Exception e) {
                        // Only errors chosen by PlotException stop the plot; for the rest, this
                        // sample keeps the null set at creation and the loop continues.
                        if (PlotException(e, false)) {
                            return null;
                        }
                    }
                    // x advances by the width of one pixel column in plot units.
                    startXl += dx;
                }
            }
            finally {
                store.RemoveAt(index);
            }
            return res;
        }

        /// <summary>
        /// Creates the 2D plot for the specified function.
        /// </summary>
        /// <param name="store"></param>
        /// <returns>The documented vertices.</returns>
        Vertex2D[][] FunctionLoader2D(Store store)
        {
            if (WorkingThread.Verify(true) == WorkingThreadState.Abort) {
                return null;
            }

            // The plot range comes from the canvas size and its pixels per unit. With Width = 400
            // and limits_y = 10 it runs from -20 to 20.
            Int32 Width = canv.Size.Width;
            Int32 Height = canv.Size.Height;
            Double startX = -Width / canv.limits_y / 2;
            Double endX = Width / canv.limits_y / 2;
            Double startY = -Height / canv.limits_x / 2;
            Double endY = Height / canv.limits_x / 2;

            // These reassignments give the same values back, since the ranges were derived from
            // the limits just above.
            canv.limits_x = Height / (endY - startY);
            canv.limits_y = Width / (endX - startX);

            Double dx, dy;
            // dx and dy are plot units per pixel, the inverse of the limits: 0.1 in the example
            // above.
            dx = (endX - startX) / Width;
            dy = (endY - startY) / Height;

            // The pan offset is in pixels, so it is multiplied by units per pixel to shift the
            // range; this is why a 2D pan must be on the canvas before this method runs.
            startX -= canv.transpose_x * dx;
            endX -= canv.transpose_x * dx;
            startY -= canv.transpose_y * dy;
            endY -= canv.transpose_y * dy;

            this.ErrorText = "";

            // An empty region produces no plot and no error.
            if (math.Terms.Length < 1) {
                return null;
            }

            Entry newIMG = Entry.CreateMeta(math.Terms);
            try {
                // Preprocessing, then a full evaluation, turns the input into terms that are
                // re-parsed; if either step fails, the last successful form is kept.
                newIMG = Computation.Preprocessing(newIMG, store);
                try {
                    newIMG = Entry.Create(Expr.Calculate(newIMG, store).obj.ToTerms());
                }
                catch { }
            }
            catch { }

            Int32 length = 0;
            Entry[] array = null;
            // A system is split into its equations, skipping the last two items, so each equation
            // is plotted as its own curve or set of curves.
            if (newIMG.Text == Functions.Sys && newIMG.Type == TermType.Operator) {
                array = newIMG.Items;
                length = array.Length - 2;
            }
            else {
                array = new Entry[] { newIMG };
                length = array.Length;
            }

            List<Vertex2D[]> list_res = new List<Vertex2D[]>();
            for (Int32 count = 0; count < length; count++) {
                // Checks the worker thread between parts, so a long system can be stopped between
                // curves.
                WorkingThread.Verify(true);

                // A part that cannot be evaluated as a whole, for example because it depends on x,
                // leaves preRes null and is sampled point by point.
                TNumber preRes = null;
                try {
                    preRes = Expr.Calculate(array[count], store);
                }
                catch { }

                // A matrix, either from evaluation or written as a matrix operator, is drawn from
                // its rows instead of being sampled along x.
                if ((preRes != null && preRes.obj is TMatrix) ||
                  (array[count].Text == Functions.Mat && array[count].Type == TermType.Operator))
                {
                    list_res.AddRange(Calculate2DPointsMat(array[count], preRes, store, Width, Height, dx, dy, startX, startY));
                }
                else {
                    list_res.AddRange(Calculate2DPoints(array[count], preRes, store, Width, Height, dx, dy, startX, startY));
                }
            }
            // The curves of all parts are flattened into one array; the canvas sees no boundary
            // between parts.
            return list_res.ToArray();
        }

        /// <summary>
        /// Calculates the vertices as a matrix.
        /// </summary>
        Vertex3D[][,] Calculate3DPointsMat(Entry newIMG, Store store)
        {
            Vertex3D[][,] res = new Vertex3D[1][,];

            try {
                // Unlike the 2D version, this always evaluates the matrix itself.
                TMatrix TM = (TMatrix)Computation.NumericCalculation(newIMG, store);
                // Each row becomes one vertex in a column of width one, so the canvas receives a
                // single strip of points.
                res[0] = new Vertex3D[TM.GetLength(0), 1];
                // Three columns give x, y and z; two give a point in the z = 0 plane. All
                // coordinates are multiplied by Large, so with Large = 10 the row (1, 2, 3)
                // becomes (10, 20, 30).
                if (TM.GetLength(1) == 3) {
                    for (Int32 count = TM.GetLength(0) - 1; count >= 0; count--) {
                        res[0][count, 0] = new Vertex3D(
                          TM[count, 0].obj.ToDouble() * Large, TM[count, 1].obj.ToDouble() * Large, TM[count, 2].obj.ToDouble() * Large);
                    }
                }
                else if (TM.GetLength(1) == 2) {
                    for (Int32 count = TM.GetLength(0) - 1; count >= 0; count--) {
                        res[0][count, 0] = new Vertex3D(
                          TM[count, 0].obj.ToDouble() * Large, TM[count, 1].obj.ToDouble() * Large, 0);
                    }
                }
                else {
                    // Any other column count makes the whole result null, not just one slot.
                    res = null;
                }
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Returns a list of 3D points.
        /// </summary>
        Vertex3D[][,] Calculate3DPoints(Entry newIMG, Store store)
        {
            Vertex3D[][,] res;
            Double step;
            // On MonoMacOSX2 the grid is sampled twice as densely.
            if (GlobalProfile.Platform == Drawing.PlatformType.MonoMacOSX2) {
                step = 0.5;
            }
            else {
                step = 1;
            }
            Double x, y, z;
            Int32 i, j;
            TNumber result;
            // As in Calculate2DPoints, lenE is the number of surfaces, counted from a first
            // evaluation or, if that fails, from the shape of the expression.
            Int32 lenE = 1;

            try {
                result = Expr.Calculate(newIMG, store);
                if (result.obj is TSystem) {
                    lenE = ((TSystem)result.obj).matrix.Length;
                }
            }
            catch (System.Exception e) {
                // some one, may be InterruptCalculationException
                if (PlotException(e, true)) {
                    return null;
                }
                // other types of errors, exceptions (for example FormatException and ArgumentException):
                if (newIMG.Type == TermType.Operator && newIMG.Text == Functions.Sys) {
                    lenE = newIMG.Items.Length - 2;
                }
                else if (newIMG.Type == TermType.Functional) {
                    if ((newIMG.Text == "±") || (newIMG.Text == "∓")) {
                        lenE = 2;
                    }
                }
            }

            res = new Vertex3D[lenE][,];
            for (i = lenE - 1; i >= 0; i--) {
                // The grid has 2·Accuracy/step + 1 samples per axis: with Accuracy 7 that is 15 ×
                // 15 for step 1, or 29 × 29 for step 0.5.
                res[i] = new Vertex3D[(Int32)((Accuracy.X * 2.0 / step) + 1), (Int32)((Accuracy.Y * 2.0 / step) + 1)];
            }

            // reserve two must-be-presented definitions, after that,
            // during calculations, update its values:
            Int32 index = store.AddDefinition("x", new Entry("x"));
            // Unlike the 2D method, these definitions are not removed here; OnEvaluation trims the
            // store back to its saved size afterwards.
            Int32 index2 = store.AddDefinition("y", new Entry("y"));
            // x and the index i advance together; the inner loop resets y and j for each row, so
            // [i, j] matches the grid size computed above.
            for (x = -Accuracy.X, i = 0; x <= Accuracy.X; x += step, i++) {
                String strStart = MathMethods.LongNumber(x);
                store.UpdateAt(index, new Entry(strStart));
                for (y = -Accuracy.Y, j = 0; y <= Accuracy.Y; y += step, j++) {
                    String strStart2 = MathMethods.LongNumber(y);
                    store.UpdateAt(index2, new Entry(strStart2));
                    z = Double.NaN;

                    try {
                        // Each sample is evaluated on a new Entry built from newIMG rather than on
                        // the same entry each time.
                        result = Computation.NumericCalculation(new Entry(newIMG), store);
                        for (Int32 lenE_ = lenE - 1; lenE_ >= 0; lenE_--) {
                            if (lenE == 1) {
                                z = result.obj.ToDouble();
                            }
                            else {
                                z = ((TSystem)result.obj).matrix[lenE_].obj.ToDouble();
                            }
                            if (Double.IsNaN(z) || Double.IsInfinity(z)) {
                                // Undefined heights become null vertices and the canvas leaves
                                // holes in the surface.
                                res[lenE_][i, j] = null;
                            }
                            else {
                                // All three coordinates are multiplied by Large, so the grid spans
                                // -70 to 70 in canvas units with Large = 10 and Accuracy 7.
                                res[lenE_][i, j] = new Vertex3D(x * Large, y * Large, z * Large);
                            }
                        }
                    }
                    catch (EmptyPlaceholderException pe) {
                        // The placeholder is reported at its own element, unlike the 2D path,
                        // which reports an empty term.
                        ShowError(pe, pe.Element);
                        return null;
                    }
                    catch (System.Exception e) {
                        // An ignored error leaves the sample null for every surface of this point.
                        if (PlotException(e, true)) {
                            return null;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Creates the 3D plot for the specified function.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        Vertex3D[][,] FunctionLoader3D(Store store)
        {
            if (WorkingThread.Verify(true) == WorkingThreadState.Abort) {
                return null;
            }

            this.ErrorText = "";

            if (math.Terms.Length < 1) {
                return null;
            }
            // Unlike the 2D loader, the terms are simplified symbolically before being split, and
            // a failure keeps the original terms.
            Entry newIMG = Entry.Create(math.Terms);

            try {
                newIMG = Computation.SymbolicCalculation(newIMG, store).ToEntry();
            }
            catch { }

            Int32 length = 0;
            Entry[] array = null;
            // Both a system and a line operator are split into their items, skipping the last two,
            // so each item becomes a separate surface or strip.
            if ((newIMG.Text == Functions.Sys || newIMG.Text == Functions.Line)
              && newIMG.Type == TermType.Operator)
            {
                array = newIMG.Items;
                length = array.Length - 2;
            }
            else {
                array = new Entry[] { newIMG };
                length = array.Length;
            }

            List<Vertex3D[,]> list_res = new List<Vertex3D[,]>();
            for (Int32 count = 0; count < length; count++) {
                WorkingThread.Verify(true);
                // Only an explicit matrix operator is read as rows of points; any other part is
                // sampled over the x–y grid.
                if (array[count].Text == Functions.Mat && array[count].Type == TermType.Operator) {
                    list_res.AddRange(Calculate3DPointsMat(array[count], store));
                }
                else {
                    list_res.AddRange(Calculate3DPoints(array[count], store));
                }
            }

            return list_res.ToArray();
        }

        /// <summary>
        /// Detects exceptions which be ignored while plotting.
        /// </summary>
        Boolean PlotException(System.Exception e, Boolean is3D)
        {
            // Only a NotDefinedException can stop plotting, and then only when the undefined name
            // is not a plain variable x, or y in 3D.
            if (e is NotDefinedException) {
                // system will stack error
                if (!((((NotDefinedException)e).Element.Text == "x" ||
                  (is3D && ((NotDefinedException)e).Element.Text == "y")) &&
                  ((NotDefinedException)e).Element.Type == TermType.Variable))
                {
                    // The free plot variables can be reported as undefined while the count is
                    // first evaluated; those cases return false so that sampling goes on.
                    ShowError(e, ((NotDefinedException)e).Element);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Initializes the state, transpossing, rotating and zooming.
        /// </summary>
        /// <param name="full"></param>
        internal void Reset(Boolean full)
        {
            // A full reset clears pan, zoom and rotation on the canvas; otherwise the saved fields
            // are copied onto it. The fields themselves are left unchanged either way.
            if (full) {
                canv.transpose_x = canv.transpose_y = canv.transpose_z = 0;
                canv.scale_x = canv.scale_y = canv.scale_z = 1.0;
                canv.rotate_x = canv.rotate_y = canv.rotate_z = 0;
            }
            else {
                canv.transpose_x = transpose_x; canv.transpose_y = transpose_y; canv.transpose_z = transpose_z;
                canv.scale_x = scale_x; canv.scale_y = scale_y; canv.scale_z = scale_z;
                canv.rotate_x = rotate_x; canv.rotate_y = rotate_y; canv.rotate_z = rotate_z;
            }

            if (canv.PType == PlotType.Plot3D) {
                canv.limits_x = 10.0;
                canv.limits_y = 10.0;
                canv.limits_z = 10.0;
                // The 3D origin is the centre of the control, and the eye distance is 50·Large,
                // 500 with the default Large of 10.
                canv.cnx = canv.Size.Width / 2;
                canv.cny = canv.Size.Height / 2;
                canv.dist = 50 * Large;

                // Each axis reaches one unit beyond the sampled grid: (7 + 1)·10 = 80 with the
                // defaults. The z axis length is taken from Accuracy.X.
                canv.axisX3D = new Vertex3D((Accuracy.X + 1) * Large, 0, 0);
                canv.axisY3D = new Vertex3D(0, (Accuracy.Y + 1) * Large, 0);
                canv.axisZ3D = new Vertex3D(0, 0, (Accuracy.X + 1) * Large);
                canv.ortX3D = new Vertex3D(Large, 0, 0);
                canv.ortY3D = new Vertex3D(0, Large, 0);
                canv.ortZ3D = new Vertex3D(0, 0, Large);
                canv.StartPoint3D = new Vertex3D(0, 0, 0);
            }
            else if (canv.PType == PlotType.Plot2D) {
                // The 2D zoom depends on the aspect ratio: a 664 × 400 canvas gives 664 / 400 /
                // 1.66 = 1.0, so 10 pixels per unit.
                Double scale = (Double)canv.Size.Width / canv.Size.Height / 1.66;
                canv.limits_x = 10.0 * scale;
                canv.limits_y = 10.0 * scale;
                // cnx = Width matches the sample mapping in Calculate2DPoints, where screen x runs
                // from -Width to 0.
                canv.cnx = canv.Size.Width;
                canv.cny = 0;
                canv.axisX2D = new Vertex2D(0, 0); canv.axisY2D = new Vertex2D(0, 0);
                canv.StartPoint2D = new Vertex2D(-canv.Size.Width / 2, -canv.Size.Height / 2);
            }
        }

        /// <summary>
        /// Keeps the centre point matched to the size the same way Reset does, so resizing neither
        /// moves the 3D origin to the corner nor misplaces the 2D x range.
        /// </summary>
        protected override void OnSizeChanged(MouseEventOptions e)
        {
            if (canv.PType == PlotType.Plot3D) {
                canv.cnx = canv.Size.Width / 2;
                canv.cny = canv.Size.Height / 2;
            }
            else if (canv.PType == PlotType.Plot2D) {
                canv.cnx = canv.Size.Width;
                canv.cny = 0;
            }
            canv.Refresh();
        }

        /// <summary>
        /// Checks vertexIndex for null pointers on elements and for range.
        /// If the steps of the current plot type (vertexes2D or vertexes3D) are empty it will return false.
        /// If vertexIndex less than zero or exceeded their length
        /// it modifies vertexIndex.
        /// </summary>
        Boolean CheckVertexIndex()
        {
            // The arrays checked are those of the current plot type, so after a switch between 2D
            // and 3D the other type's frames are not shown.
            Int32 vLen = (PType == PlotType.Plot2D) ? vertexes2D.Length : vertexes3D.Length;
            if (vLen == 0) {
                return false;
            }
            if (vertexIndex >= vLen) {
                vertexIndex = 0;
            }
            if (vertexIndex < 0) {
                vertexIndex = vLen - 1;
            }
            return true;
        }

        /// <summary>
        /// Makes a copy of this plot region.
        /// </summary>
        /// <returns>A new plot region.</returns>
        public override RegionBase Clone()
        {
            // The copy constructor carries over the view and the animation settings and starts the
            // copy with no computed frames.
            return new PlotRegion(this);
        }

        /// <summary>
        /// Converts the function to the character view.
        /// </summary>
        public override String ToString()
        {
            // Without terms the base class text is used.
            if (math.Terms != null && math.Terms.Length > 0) {
                return TermsConverter.ToString(math.Terms);
            }
            else {
                return base.ToString();
            }
        }

        /// <summary>
        /// Calculates this plot region.
        /// </summary>
        /// <param name="store">Store of parameters and their values.</param>
        /// <remarks>
        /// This method overrides base and must call <see cref="EditRegion.OnEvaluation"/> 
        /// at the end of calculations.
        /// </remarks> 
        public override void OnEvaluation(Store store)
        {
            // The store is changed in place, and the x, y and t entries added later are removed
            // again in each finally block.
            store.Optimization = OptimizationType.Auto;
            if (currentAnimationStep == null) {
                currentAnimationStep = String.Empty; // Backward compatibility with earlier releases
            }
            // possibleSteps is rebuilt on every evaluation from the definitions that could drive
            // an animation.
            possibleSteps.Clear();
            for (Int32 i = 0; i < store.Count; i++) {
                // A definition qualifies when its value is a matrix operator with more than one
                // item and a last item of "1".
                if (store[i].Result.Items.Length > 1 &&
                  store[i].Result.Items[store[i].Result.Items.Length - 1].Text == "1" && // Trick for if, elseif, else, end statement inside vector
                  store[i].Result.Text == Functions.Mat &&
                  store[i].Result.Type == TermType.Operator)
                {
                    possibleSteps.Add(store[i].Name);
                }
            }

            // Unless a saved view is pending and the region has focus, the current canvas view is
            // saved into the fields, so zoom and rotation made on screen survive the Reset(true)
            // below.
            if (!(prefs && this.Focused)) {
                rotate_x = canv.rotate_x;
                rotate_y = canv.rotate_y;
                rotate_z = canv.rotate_z;
                scale_x = canv.scale_x;
                scale_y = canv.scale_y;
                scale_z = canv.scale_z;
                transpose_x = canv.transpose_x;
                transpose_y = canv.transpose_y;
                transpose_z = canv.transpose_z;
                prefs = true;
            }

            if (PType == PlotType.Plot2D) {
                // x, and y for 3D, are added as terminators so that they stay free variables
                // during evaluation instead of raising an undefined-name error.
                store.AddTerminator(new Term("x", TermType.Variable, 0));
            }
            else {
                store.AddTerminator(new Term("x", TermType.Variable, 0));
                store.AddTerminator(new Term("y", TermType.Variable, 0));
            }

            if (!String.IsNullOrEmpty(currentAnimationStep)) {
                // t must be defined expression for choosing the needed value — old and obsolete version
                // if more appropriately solution appears, we should remove t defining.
                store.AddTerminator(new Term("t", TermType.Variable, 0));
            }

            // The canvas view is cleared before computing; 3D re-applies the saved view afterwards
            // and 2D before computing, because FunctionLoader2D reads the canvas pan.
            Reset(true);

            // The Repeat count starts over on each evaluation.
            realSteps = 0;
            store.FractionsTypeNumeric = FractionsType.Fractions;
            if (PType == PlotType.Plot3D) {
                // Every definition added to the store below is removed back to this count in the
                // finally block, whichever path is taken.
                Int32 savedStoreCount = store.Count;
                try {
                    Int32 foundIndex;
                    if (store.Contains(new Entry(currentAnimationStep), out foundIndex)) {
                        Definition animation = store[foundIndex];
                        if (animation.Result.Items.Length > 1 &&
                          animation.Result.Items[animation.Result.Items.Length - 1].Text == "1" && // Trick for if, elseif, else, end-statements inside vector
                          animation.Result.Text == Functions.Mat &&
                          animation.Result.Type == TermType.Operator)
                        {
                            Entry[] cols = animation.Result.Items;
                            // The vector's items except the last two are the frame values, so a
                            // vector of ten items gives eight frames.
                            vertexes3D = new Vertex3D[cols.Length - 2][][,]; // Creates reserve space for future plot calculations
                            vertexIndex = -1;
                            // The timer is subscribed before the frames exist; ShowNextStep skips
                            // a null frame and keeps the previous index.
                            SubscribeAnimator();
                            // t is set to each frame value in turn, so the expression can depend
                            // on t.
                            Int32 tIndex = store.AddDefinition("t", (Entry)null);       // Name for plot value getting for animation step
                            for (Int32 i = 0; i < vertexes3D.Length; i++) {
                                WorkingThread.Verify(true);
                                store.UpdateAt(tIndex, cols[i]);
                                vertexes3D[i] = FunctionLoader3D(store);
                            }
                            store.RemoveAt(tIndex);
                            // The finally block still runs after this return: it trims the store,
                            // applies the view and shows the first frame.
                            return;
                        }
                    }
                    // With no animation, or a parameter that is not a vector, the step arrays are
                    // emptied so that CheckVertexIndex stops any running sequence.
                    vertexes3D = new Vertex3D[0][][,];
                    canv.v3d = FunctionLoader3D(store);
                }
                catch (System.Threading.ThreadAbortException) {
                    ShowError(new GeneralException(Errors.Broken), Term.Empty);
                }
                catch (InterruptCalculationException) {
                    ShowError(new GeneralException(Errors.Broken), Term.Empty);
                }
                catch (MathException me) {
                    ShowError(me, me.Element);
                }
                catch (System.Exception) {
                    // Any other failure clears the geometry, so nothing is drawn and no error is
                    // shown.
                    canv.v2d = null; canv.v3d = null;
                }
                finally {
                    if (savedStoreCount < store.Count) {
                        store.RemoveRange(savedStoreCount, store.Count - savedStoreCount);
                    }
                    // The view is applied once the surface exists, so that it turns with the axes.
                    // An animation's frames are put on the canvas together for it, so that each
                    // frame is turned once; the first frame is shown until the timer advances.
                    if (vertexes3D.Length > 0) {
                        // The geometry of all frames is put on the canvas together while the view
                        // is applied, so each frame is turned once by Scale, Transpose and Rotate.
                        canv.v3d = vertexes3D.Where(frame => frame != null).SelectMany(frame => frame).ToArray();
                    }
                    // A pending saved view is applied in the order scale, pan, then rotation, and
                    // prefs is cleared so that the next evaluation saves the canvas view again.
                    if (prefs) {
                        canv.Scale(scale_x, scale_y, scale_z);
                        canv.Transpose(transpose_x, transpose_y, transpose_z);
                        canv.Rotate(rotate_x, rotate_y, rotate_z);
                        prefs = false;
                    }
                    else {
                        canv.Rotate(-100, 10, -2);
                    }
                    if (vertexes3D.Length > 0) {
                        // The canvas is set back to the first frame; the timer moves on from here.
                        canv.v3d = vertexes3D[0];
                    }
                }
            }

            if (PType == PlotType.Plot2D) {
                // When the canvas already has limits, the saved view is not applied and prefs
                // stays set.
                if (canv.HasLimits) {
                    canv.HasLimits = true;
                }
                else if (prefs) {
                    // The pan and zoom must be on the canvas before FunctionLoader2D runs, because
                    // it reads canv.transpose_x and the limits to choose the sampled range.
                    canv.Transpose(transpose_x, transpose_y, transpose_z);
                    canv.Scale(scale_x, scale_y, scale_z);
                    prefs = false;
                }

                Int32 savedStoreCount = store.Count;
                try {
                    Int32 foundIndex;
                    if (store.Contains(new Entry(currentAnimationStep), out foundIndex)) {
                        Definition animation = store[foundIndex];
                        if (animation.Result.Items.Length > 1 &&
                          animation.Result.Items[animation.Result.Items.Length - 1].Text == "1" && // Trick for if, elseif, else, end-statements inside vector
                          animation.Result.Text == Functions.Mat &&
                          animation.Result.Type == TermType.Operator)
                        {
                            Entry[] cols = animation.Result.Items;
                            // As in 3D, each vector item except the last two becomes one frame.
                            vertexes2D = new Vertex2D[cols.Length - 2][][]; // Creates reserve space for future plot calculations
                            vertexIndex = -1;
                            SubscribeAnimator();
                            Int32 tIndex = store.AddDefinition("t", (Entry)null);   // Name for plot value getting for animation step
                            for (Int32 i = 0; i < vertexes2D.Length; i++) {
                                WorkingThread.Verify(true);
                                store.UpdateAt(tIndex, cols[i]);
                                // Each frame samples the whole visible range again with t set to
                                // its value.
                                vertexes2D[i] = FunctionLoader2D(store);
                            }
                            store.RemoveAt(tIndex);
                            // The finally block below still trims the store after this return.
                            return;
                        }
                    }
                    // Clearing the frames stops a running sequence, because CheckVertexIndex then
                    // reports no frames.
                    vertexes2D = new Vertex2D[0][][];
                    canv.v2d = FunctionLoader2D(store);
                }
                catch (System.Threading.ThreadAbortException) {
                    canv.v2d = null; canv.v3d = null;
                    ShowError(new GeneralException(Errors.Broken), Term.Empty);
                }
                catch (InterruptCalculationException) {
                    canv.v2d = null; canv.v3d = null;
                    ShowError(new GeneralException(Errors.Broken), Term.Empty);
                }
                catch (MathException me) {
                    canv.v2d = null; canv.v3d = null;
                    ShowError(me, me.Element);
                }
                catch (System.Exception) {
                    canv.v2d = null; canv.v3d = null;
                }
                finally {
                    // This removes x, y, t and any other definitions added during evaluation, so
                    // later regions see the store as it was.
                    if (savedStoreCount < store.Count) {
                        store.RemoveRange(savedStoreCount, store.Count - savedStoreCount);
                    }
                }
            }

            // Both plot types reach this point unless an animation was set up, in which case the
            // method has already returned.
            RefreshCanvas();
            base.OnEvaluation(store);
        }

        /// <summary>
        /// Writes the current region contents to the specified storage.
        /// </summary>
        /// <param name="storage">Storage for writing.</param>
        /// <param name="parsingContext">Context of writing.</param>
        public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
            // Grid and axes are written only when turned off, because FromXml reads a missing
            // value as "true".
            if (!DrawGrid) {
                storage.Properties.SetBoolean("grid", DrawGrid);
            }
            if (!DrawAxes) {
                storage.Properties.SetBoolean("axes", DrawAxes);
            }

            switch (PType) {
                case PlotType.Plot2D:
                    storage.Properties.SetString("type", "2d");
                    break;
                case PlotType.Plot3D:
                    storage.Properties.SetString("type", "3d");
                    break;
            }

            switch (RType) {
                case RenderType.Points:
                    storage.Properties.SetString("render", "points");
                    break;
                case RenderType.Lines:
                    storage.Properties.SetString("render", "lines");
                    break;
            }

            // The view is taken from the canvas, not from the saved fields, so the stored view is
            // what is on screen.
            storage.Properties.SetDouble("scale_x", canv.scale_x);
            storage.Properties.SetDouble("scale_y", canv.scale_y);
            storage.Properties.SetDouble("scale_z", canv.scale_z);

            storage.Properties.SetInt32("rotate_x", canv.rotate_x);
            storage.Properties.SetInt32("rotate_y", canv.rotate_y);
            storage.Properties.SetInt32("rotate_z", canv.rotate_z);

            storage.Properties.SetInt32("transpose_x", canv.transpose_x);
            storage.Properties.SetInt32("transpose_y", canv.transpose_y);
            storage.Properties.SetInt32("transpose_z", canv.transpose_z);

            // Frame rate and repeat are written only together with an animation name, and repeat
            // only when it is not zero.
            if (!string.IsNullOrEmpty(currentAnimationStep)) {
                storage.Properties.SetString("animate", currentAnimationStep);
                storage.Properties.SetInt32("frameRate", frameRate);
                if (Repeat != 0) {
                    storage.Properties.SetInt32("repeat", Repeat);
                }
            }

            base.ToXml(storage, parsingContext);
        }

        /// <summary>
        /// Reads the current region contents from the specified storage.
        /// </summary>
        /// <param name="storage">Storage for reading.</param>
        /// <param name="parsingContext">Context of reading.</param>
        public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {

            // Defaults are read as text and converted below; missing frame rate and repeat keep
            // the region's current values.
            String grid = storage.Properties.GetString("grid", "true");
            String axes = storage.Properties.GetString("axes", "true");
            String rate = storage.Properties.GetString("frameRate", frameRate.ToString());
            String repeat = storage.Properties.GetString("repeat", Repeat.ToString());

            // A missing or unknown type or render value gives a 2D plot drawn as points.
            PlotType pt = PlotType.Plot2D;
            RenderType rt = RenderType.Points;

            switch (storage.Properties.GetString("type")) {
                case "2d":
                    pt = PlotType.Plot2D;
                    break;
                case "3d":
                    pt = PlotType.Plot3D;
                    break;
            }

            switch (storage.Properties.GetString("render")) {
                case "points":
                    rt = RenderType.Points;
                    break;
                case "lines":
                    rt = RenderType.Lines;
                    break;
            }


            scale_x = storage.Properties.GetDouble("scale_x");
            // A scale_x of zero is taken to mean no stored view: scale_x becomes 1 and the other
            // view fields keep their current values.
            if (scale_x == 0) {
                scale_x = 1;
            }
            else {
                scale_y = storage.Properties.GetDouble("scale_y");
                scale_z = storage.Properties.GetDouble("scale_z");

                rotate_x = storage.Properties.GetInt32("rotate_x");
                rotate_y = storage.Properties.GetInt32("rotate_y");
                rotate_z = storage.Properties.GetInt32("rotate_z");

                transpose_x = storage.Properties.GetInt32("transpose_x");
                transpose_y = storage.Properties.GetInt32("transpose_y");
                transpose_z = storage.Properties.GetInt32("transpose_z");
            }

            // The animation name may be missing; OnEvaluation turns a null into an empty string
            // before using it.
            currentAnimationStep = storage.Properties.GetString("animate");

            // Each of these setters refreshes the canvas at once.
            DrawGrid = Convert.ToBoolean(grid);
            DrawAxes = Convert.ToBoolean(axes);
            frameRate = Convert.ToInt32(rate);
            Repeat = Convert.ToInt32(repeat);

            RType = rt;
            // PType is set directly on the canvas, so Reset below sets up the centre and axes for
            // the loaded type.
            PType = pt;

            math.Focused = false;
            // prefs = true makes the next evaluation apply the loaded view instead of saving the
            // canvas view over it.
            prefs = true;

            // Copies the loaded view fields onto the canvas so the plot shows that view before the
            // first evaluation.
            Reset(false);
            RefreshCanvas();

            base.FromXml(storage, parsingContext);
        }

        /// <summary>
        /// One timer and one step counter are shared by all plot regions; each region subscribes
        /// its own handler to the timer.
        /// </summary>
        static PlotRegion()
        {
            animaTimer = new Timer();
            animaStep = 0;
        }
    }
}

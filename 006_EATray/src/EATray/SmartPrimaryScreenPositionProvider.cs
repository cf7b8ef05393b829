/*
 * Computes where toast popups appear on the primary screen, picking a corner from where the
 * taskbar currently sits. Each GetPosition call reads the taskbar again, sets the corner and both
 * offsets, then applies that corner's formula to the primary screen size. When the corner changes,
 * EjectDirection is recomputed and UpdateEjectDirectionRequested is raised. The position and
 * height events have empty accessors, so their handlers are dropped and never called. Dispose
 * holds nothing to release.
 */
using log4net;
using System;
using System.Windows;
using ToastNotifications.Core;
using Position = ToastNotifications.Position;

namespace EATray
{
    public class SmartPrimaryScreenPositionProvider : IPositionProvider, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("SmartPrimaryScreenPositionProvider");
        /// <summary>
        /// Offsets given at construction; they feed the per-call _offsetX and _offsetY.
        /// </summary>
        private readonly double _offsetFromTaskbar;
		private readonly double _offsetFromScreenEdge;
        /// <summary>
        /// Derived on each GetPosition from the taskbar size plus the constructor offsets; both
        /// stay 0 until a taskbar read succeeds.
        /// </summary>
        private double _offsetX;
        private double _offsetY;

        /// <summary>
        /// Raised only when the corner chosen from the taskbar differs from the last one.
        /// </summary>
        public event EventHandler UpdateEjectDirectionRequested;
        /// <summary>
        /// Empty accessors discard subscribers, so this event is never raised.
        /// </summary>
        public event EventHandler UpdatePositionRequested
		{
            add { }
            remove { }
		}
        public event EventHandler UpdateHeightRequested
		{
            add { }
            remove { }
		}
        		
        /// <summary>
        /// Read on every access, so a change in screen resolution takes effect on the next position
        /// request.
        /// </summary>
        private double ScreenHeight      { get { return SystemParameters.PrimaryScreenHeight; } }
        private double ScreenWidth       { get { return SystemParameters.PrimaryScreenWidth;  } }

        // IPositionProvider implemetation
        public Window  ParentWindow      { get; }
        public EjectDirection EjectDirection { get; private set; }

        /// <summary>
        /// Both start at BottomRight, so with a bottom taskbar the first GetPosition raises no
        /// eject-direction event.
        /// </summary>
        private Position.Corner _corner = Position.Corner.BottomRight;
        private Position.Corner _previousCorner = Position.Corner.BottomRight;

        public SmartPrimaryScreenPositionProvider(double offsetFromTaskbar, double offsetFromScreenEdge)
        {
            ParentWindow         = null;
            _offsetFromTaskbar   = offsetFromTaskbar;
            _offsetFromScreenEdge = offsetFromScreenEdge;
            // Gives EjectDirection a value (ToTop) before any position has been requested.
            SetEjectDirection(_corner);
        }

        public Point GetPosition(double actualPopupWidth, double actualPopupHeight)
        {
            // Must run before the switch, because the corner and offsets used below are set there.
            DetermineCornerAndOffsetFromTaskbar();

            switch (_corner)
            {
                case Position.Corner.TopRight:      return GetPositionForTopRightCorner(actualPopupWidth, actualPopupHeight);
                case Position.Corner.TopLeft:       return GetPositionForTopLeftCorner(actualPopupWidth, actualPopupHeight);
                case Position.Corner.BottomRight:   return GetPositionForBottomRightCorner(actualPopupWidth, actualPopupHeight);
                case Position.Corner.BottomLeft:    return GetPositionForBottomLeftCorner(actualPopupWidth, actualPopupHeight);
                case Position.Corner.BottomCenter:  return GetPositionForBottomCenterCorner(actualPopupWidth, actualPopupHeight);
                default:                            throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Example: a bottom taskbar 40 high with offsetFromTaskbar 10 gives BottomRight with
        /// _offsetY = 50, and _offsetX is the screen-edge offset.
        /// </summary>
        private void DetermineCornerAndOffsetFromTaskbar()
        {
            try
            {   
                Taskbar tb = new Taskbar();
                switch( tb.Position )
                {
                    case TaskbarPosition.Top:       _corner = Position.Corner.TopRight;    _offsetX = _offsetFromScreenEdge;   _offsetY = tb.Size.Height + _offsetFromTaskbar; break;
                    case TaskbarPosition.Left:      _corner = Position.Corner.BottomLeft;  _offsetX = tb.Size.Width  + _offsetFromTaskbar;   _offsetY = _offsetFromScreenEdge;  break;
                    case TaskbarPosition.Right:     _corner = Position.Corner.BottomRight; _offsetX = tb.Size.Width  + _offsetFromTaskbar;   _offsetY = _offsetFromScreenEdge;  break;

                    case TaskbarPosition.Bottom:
                    // Bottom and any unlisted taskbar position share the bottom-right placement.
                    default:                        _corner = Position.Corner.BottomRight; _offsetX = _offsetFromScreenEdge;   _offsetY = tb.Size.Height + _offsetFromTaskbar; break;
                }

                if (_corner != _previousCorner)
                {
                    SetEjectDirection(_corner);
                    UpdateEjectDirectionRequested?.Invoke(this, new EventArgs());
                    // Updated only after the event, so each corner change is announced once.
                    _previousCorner = _corner;
                }
            }
            catch (Exception e)
            {
                // The exception is logged at debug level only, and GetPosition goes on with
                // whatever the fields hold.
                log.Debug($"DetermineCornerAndOffsetFromTaskbar exception: {e}");
            }
        }

        /// <summary>
        /// Always the full primary screen height, whatever the taskbar does.
        /// </summary>
        public double GetHeight()
        {
            return ScreenHeight;
        }

        private void SetEjectDirection(Position.Corner corner)
        {
            switch (corner)
            {
                case Position.Corner.BottomRight:
                case Position.Corner.BottomLeft:
                case Position.Corner.BottomCenter:
                    // Popups placed at a bottom corner stack upward; top corners stack downward.
                    EjectDirection = EjectDirection.ToTop;
                    break;

                case Position.Corner.TopRight:
                case Position.Corner.TopLeft:
                    EjectDirection = EjectDirection.ToBottom;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(corner), corner, null);
            }
        }

        private Point GetPositionForBottomLeftCorner(double actualPopupWidth, double actualPopupHeight)
        {
            // Example: _offsetX 50, screen height 1080, _offsetY 10, popup height 100 gives (50,
            // 970).
            return new Point(_offsetX, ScreenHeight - _offsetY - actualPopupHeight);
        }

        private Point GetPositionForBottomCenterCorner(double actualPopupWidth, double actualPopupHeight)
        {
            // Example: width 1920, _offsetX 10, popup width 300 gives x = (1920 - 10 - 300) / 2 =
            // 805.
            return new Point((ScreenWidth - _offsetX - actualPopupWidth) / 2, ScreenHeight - _offsetY - actualPopupHeight);
        }

        private Point GetPositionForBottomRightCorner(double actualPopupWidth, double actualPopupHeight)
        {
            // Example: 1920x1080 screen, offsets 10 and 50, popup 300x100 gives (1610, 930).
            return new Point(ScreenWidth - _offsetX - actualPopupWidth, ScreenHeight - _offsetY - actualPopupHeight);
        }

        private Point GetPositionForTopLeftCorner(double actualPopupWidth, double actualPopupHeight)
        {
            // Popup size is not used; the top-left corner sits at the offsets.
            return new Point(_offsetX, _offsetY);
        }

        private Point GetPositionForTopRightCorner(double actualPopupWidth, double actualPopupHeight)
        {
            return new Point(ScreenWidth - _offsetX - actualPopupWidth, _offsetY);
        }

        public void Dispose()
        {
        }
    }
}

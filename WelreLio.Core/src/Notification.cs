using System;

namespace WelreLio.Core
{
    public class Notification
    {
        public enum DurationType
        {
            UntilDimiss,
            Dismiss,
            Short,
            Medium,
            Long
        }

        private DurationType duration;

        public Guid Id { get; set; }

        // Could be hoisted into a target-specific type, but works fine for now.
        public Guid BrainContextId { get; set; }
        public Guid BrainId { get; set; }
        public Guid UserId { get; set; }
        
        public NotificationTargetType TargetType { get; set; }
        public string Message { get; set; }
        public double Progress { get; set; }
        public DurationType Duration {
            set {
                duration = value;
                
                var timeout = 1;
                switch (duration) {
                case DurationType.UntilDimiss:
                    timeout = 0;
                    break;
                case DurationType.Dismiss:
                    timeout = 1;
                    break;
                case DurationType.Short:
                    timeout = 500;
                    break;
                case DurationType.Medium:
                    timeout = 2000;
                    break;
                case DurationType.Long:
                    timeout = 3000;
                    break;
                }

                Timeout = timeout;
            }
        }
        public int Timeout { get; private set; }

        public bool IsOngoing {
            get {
                return this.Progress > -1 && this.Progress < 100;
            }
        }

        public Notification()
        {
            this.Progress = -1;
        }

        public NotificationProgressIndicator ProgressIndicator { get; set; }

        public double SubProgress { get; set; }

        public NotificationProgressIndicator SubProgressIndicator { get; set; }

        public bool IsTarget(Guid userId, Guid? brainContextId, Guid? brainId, NotificationTargetType? acceptedType)
        {
            return IsTarget(this, userId, brainContextId, brainId, acceptedType);
        }

        public static Notification CreateSystemNotification(string message, DurationType duration, NotificationProgressIndicator indicator)
        {
            return Create(new Notification { TargetType = NotificationTargetType.System }, message, duration, indicator);
        }

        public static Notification CreateBrainContextNotification(string message, Guid contextId, 
            DurationType duration, NotificationProgressIndicator indicator = NotificationProgressIndicator.None)
        {
            return Create(new Notification { TargetType = NotificationTargetType.BrainContext, BrainContextId = contextId }, message, duration, indicator);
        }

        public static Notification CreateExportNotification(string message, Guid contextId, DurationType duration, NotificationProgressIndicator indicator)
        {
            return Create(new Notification { TargetType = NotificationTargetType.Export, BrainContextId = contextId }, message, duration, indicator);
        }

        public static Notification CreateBrainNotification(string message, Guid brainId, Guid userId, 
            DurationType duration, NotificationProgressIndicator indicator = NotificationProgressIndicator.None)
        {
            return Create(new Notification { TargetType = NotificationTargetType.Brain, BrainId = brainId, UserId = userId }, message, duration, indicator);
        }

        public static Notification CreateUserNotification(string message, Guid userId, DurationType duration, NotificationProgressIndicator indicator = NotificationProgressIndicator.None)
        {
            return Create(new Notification { TargetType = NotificationTargetType.User, UserId = userId }, message, duration, indicator);
        }

        private static Notification Create(Notification notification, string message, DurationType duration, NotificationProgressIndicator indicator)
        {
            notification.Id = Guid.NewGuid();
            notification.Message = message;
            notification.Duration = duration;
            notification.ProgressIndicator = indicator;

            return notification;
        }

        public static bool IsTarget(Notification notification, Guid userId, Guid? brainContextId, Guid? brainId, NotificationTargetType? acceptedType)
        {
            var isMatch = false;

            if (acceptedType != null && notification.TargetType != acceptedType) {
                return isMatch;
            }

            if (notification.TargetType == NotificationTargetType.System) {
                isMatch = true;
            }
            else if (notification.TargetType == NotificationTargetType.BrainContext &&
                     notification.BrainContextId == brainContextId) {
                isMatch = true;
            }
            else if (notification.TargetType == NotificationTargetType.Brain &&
                     notification.BrainId == brainId &&
                     notification.UserId == userId) {
                isMatch = true;
            }
            else if (notification.TargetType == NotificationTargetType.User &&
                     notification.UserId == userId) {
                isMatch = true;
            }
            else if (notification.TargetType == NotificationTargetType.Export &&
                     notification.BrainContextId == brainContextId) {
                isMatch = true;
            }

            return isMatch;
        }
    }
}

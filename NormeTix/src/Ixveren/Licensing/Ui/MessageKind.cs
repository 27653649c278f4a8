/*
 * Message icon kinds and button sets for the licence dialogs.
 */
namespace Ixveren.Licensing.Ui {
    internal enum MessageKind { Info, Warning, Error, Question }
    internal enum MessageButtons { Ok = 0, OkCancel, YesNo }
}

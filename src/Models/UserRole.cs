/*
 * Two user roles; CanEdit is zero, so default(UserRole) is CanEdit.
 */
namespace CueDirector.Models;

public enum UserRole { CanEdit = 0, OperatorOnly = 1 }

/*
 * Immutable pair holding a UiText before and after a change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services;

namespace Valdazo.Models;

public sealed record UiTextChange(UiText Before, UiText After);

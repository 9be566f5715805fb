using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services.Export;

namespace Valdazo.ViewModels;

/// <summary>
/// A selectable source match within one <see cref="PixtaAmbiguityViewModel"/>, with the name of the
/// file group it belongs to.
/// </summary>
public partial class PixtaCandidateViewModel(PixtaSourceMetadata source, string groupName, Action<PixtaCandidateViewModel> onChosen) : ObservableObject
{
    public PixtaSourceMetadata Source { get; } = source;
    public string GroupName { get; } = groupName;

    public string SourcePath => Source.SourcePath;
    public string Title => Source.Title;
    /// <summary>
    /// Keywords are joined with comma and space, for example three keywords give "a, b, c"; an
    /// empty list gives an empty string.
    /// </summary>
    public string KeywordsPreview => string.Join(", ", Source.Keywords);

    [ObservableProperty]
    private bool _isChosen;

    /// <summary>
    /// Only a tick reports the choice; unticking does nothing, so clearing the other candidates
    /// does not re-enter the handler.
    /// </summary>
    partial void OnIsChosenChanged(bool value)
    {
        // Ticking a candidate reports the choice to its ambiguity, which unticks the others.
        if (value)
        {
            onChosen(this);
        }
    }
}

/// <summary>
/// One ambiguous file with its candidate matches and its own resolved state.
/// </summary>
public partial class PixtaAmbiguityViewModel : ObservableObject
{
    private readonly Action<string, string> _onResolved;

    [ObservableProperty]
    private bool _isResolved;

    public PixtaAmbiguityViewModel(PixtaAmbiguity ambiguity, Action<string, string> onResolved)
    {
        FileName = ambiguity.FileName;
        _onResolved = onResolved;
        Candidates = ambiguity.Candidates
            .Select(c => new PixtaCandidateViewModel(c, FileName, OnCandidateChosen))
            .ToList();
    }

    public string FileName { get; }

    public IReadOnlyList<PixtaCandidateViewModel> Candidates { get; }

    /// <summary>
    /// Keeps at most one candidate ticked per ambiguity and reports the file name with the chosen
    /// source path.
    /// </summary>
    private void OnCandidateChosen(PixtaCandidateViewModel chosen)
    {
        foreach (var candidate in Candidates)
        {
            if (!ReferenceEquals(candidate, chosen))
            {
                // Setting false on the others cannot trigger this method again, because only true
                // values call back.
                candidate.IsChosen = false;
            }
        }

        // Never reset here: once a candidate is chosen, the ambiguity stays resolved even if the
        // choice changes.
        IsResolved = true;
        _onResolved(FileName, chosen.SourcePath);
    }
}

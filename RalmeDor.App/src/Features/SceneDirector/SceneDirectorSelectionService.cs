/*
 * Forwards selection changes to a SceneDirectorSelectionState, throwing ArgumentNullException when
 * the state is null. Each method passes its id or ids through unchanged and holds no state of its
 * own, so all selection rules live in the state object.
 */
using System;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector
{
    public sealed class SceneDirectorSelectionService
    {
        public void SelectEvent(SceneDirectorSelectionState state, Guid eventId)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.SelectEvent(eventId);
        }

        public void SelectTarget(SceneDirectorSelectionState state, Guid targetId)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.SelectTarget(targetId);
        }

        public void SelectMoodField(SceneDirectorSelectionState state, Guid moodFieldId)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.SelectMoodField(moodFieldId);
        }

        public void SelectAttentionField(SceneDirectorSelectionState state, Guid attentionFieldId)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.SelectAttentionField(attentionFieldId);
        }

        /// <summary>
        /// Because of params, callers can pass event ids one by one or as an array. The array,
        /// including an empty one, goes to the state as given.
        /// </summary>
        public void SelectGroup(SceneDirectorSelectionState state, params Guid[] eventIds)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.SelectGroup(eventIds);
        }

        public void Clear(SceneDirectorSelectionState state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.Clear();
        }
    }
}

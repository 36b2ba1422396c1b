using UnityEngine;

namespace FootsiesGGPO {
    // InputQueue is a circular queue of input data, organized as a ring buffer.
    // It models the 2 ends of a queue that we're familiar with:
    //
    //                            enqueue ->| |->  poll
    //                                      | |
    //
    // It is assumed there is only at most one producer (pushing items into the queue)
    // and only one consumer (removing items from the queue).
    //
    // Each slot is a GameInput: the input and the frame number on which that
    // input was intended to be used. Whether input is being predicted is
    // tracked by the _prediction field.  Predicted inputs
    // may not be identical to the input we eventually receive, which is when
    // incorrect frames get recorded in the appropriate struct.
    //
    // When an incorrect prediction is made, the input resets and does so again
    // every time a new input is added, which has the effect of replacing all
    // incorrect predictions as quickly as we can.
    //
    // Inputs that are successfully predicted are automatically discarded when
    // new input is fed in by reseting out queue.head to the current frame.
    public class InputQueue {
        public event System.Action<string> OnLog;

        /// <summary>
        /// Ring capacity in frames; the unread span between tail and head must stay below this or
        /// old entries are overwritten.
        /// </summary>
        private const int INPUT_QUEUE_LENGTH = 1200;

        private int _id;
        private int _head;
        private int _tail;
        private int _length;
        private bool _first_frame;
        private int _last_user_added_frame;
        /// <summary>
        /// last_added_frame actually stores the frame with the correct value, whereas the other "frame"
        /// based variables added a frame delay currently.
        /// </summary>
        private int _last_added_frame;
        private int _first_incorrect_frame;
        private int _last_frame_requested;

        private int _frame_delay;
        private GameInput[] _inputs;
        private GameInput _prediction;

        /////////////////////////////////////////////////////////////////////////////

        public InputQueue(int id) {
            _id = id;
            _head = _tail = _length = _frame_delay = 0;
            _first_frame = true;
            // -1 marks "no frame yet" for all frame trackers, and every comparison below relies on
            // that sentinel.
            _last_user_added_frame = _first_incorrect_frame = _last_frame_requested = _last_added_frame = GameInput.NullFrame;
            _prediction = new GameInput(GameInput.NullFrame, 0);

            _inputs = new GameInput[INPUT_QUEUE_LENGTH];
            for (int i = 0; i < _inputs.Length; ++i) {
                // Slots start at frame -1 so GetConfirmedInput never matches a slot that was never
                // written.
                _inputs[i] = new GameInput(GameInput.NullFrame, 0);
            }
        }

        public int frame_delay { set { _frame_delay = value; } }
        public int GetLastConfirmedFrame() { return _last_added_frame; }
        public int GetFirstIncorrectFrame() { return _first_incorrect_frame; }

        public void DiscardConfirmedFrames(int frame) {
            // move the tail to "frame", effectively freeing up the input packets that have been confirmed
            // in the queue.
            if (_last_frame_requested != GameInput.NullFrame) {
                // Frames at or after the last one handed out by GetInput are kept, since they may
                // still be needed to check a prediction.
                frame = Mathf.Min(frame, _last_frame_requested);
            }

            if (frame >= _last_added_frame) {
                // we are pretty much caught up
                _tail = _head;
            } else {
                // Frames from the tail up to and including frame are freed; with tail frame 10 and
                // frame 14, offset is 5.
                int offset = frame - _inputs[_tail].frame + 1;
                _tail = (_tail + offset) % INPUT_QUEUE_LENGTH;
                _length -= offset;
            }
        }

        /// <summary>
        /// The frame argument is not used; all prediction state is cleared regardless of it.
        /// </summary>
        public void ResetPrediction(int frame) {
            // reset all of the predictions.  This will be called by the sync layer after
            // it has received a new frame's worth of input.  At this point, we can
            // finally start predicting again.
            _prediction.frame = GameInput.NullFrame;
            _first_incorrect_frame = GameInput.NullFrame;
            _last_frame_requested = GameInput.NullFrame;
        }

        // GetConfirmedInput()
        //
        // Fetches a particular input frame.
        //
        // Returns false if the requested frame's input is not stored.
        public bool GetConfirmedInput(int requested_frame, ref GameInput input)
        {
            // Looks up the slot directly by frame modulo capacity; frames more than 1200 old have
            // been overwritten, so the frame check returns false for them.
            int queue_pos = requested_frame % INPUT_QUEUE_LENGTH;
            if (_inputs[queue_pos].frame != requested_frame) {
                return false;
            }

            input.CopyFrom(_inputs[queue_pos]);
            return true;
        }

        /// <summary>
        /// GetInput()
        ///
        /// Retrieves the inputs at a particular frame from the input queue.  If there are
        /// no inputs received ready for that frame, this queue will make a prediction.
        /// 
        /// GetInput returns false when the returned input is a prediction.
        /// </summary>
        /// <param name="requested_frame"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public bool GetInput(int requested_frame, ref GameInput input)
        {
            // Recorded before any early return so DiscardConfirmedFrames keeps this frame and the
            // ones after it.
            _last_frame_requested = requested_frame;

            // No one should ever try to grab any input when we have a prediction
            // error.  Doing so means that we're just going further down the wrong
            // path.

            // If the frame requested is in our range, hand back a confirmed input.
            if (_prediction.frame == GameInput.NullFrame) {
                // Offset from the oldest stored frame; with tail frame 20 and request 23, offset
                // is 3, read if fewer than 4 are stored.
                int offset = requested_frame - _inputs[_tail].frame;

                if (offset < _length) {
                    offset = (offset + _tail) % INPUT_QUEUE_LENGTH;
                    input.CopyFrom(_inputs[offset]);
                    return true;
                }

                // The requested frame isn't in the queue.  Either the queue is empty, or
                // requested frame is at the end of the queue.  We'll get to that in a minute.

                // This is the first frame, and we don't have any predictions yet.
                // Just start off with the blank input.
                if (requested_frame == 0) {
                    // Frame 0 and an empty queue both predict an all-zero input.
                    _prediction.input = 0;
                } else if (_last_added_frame == GameInput.NullFrame) {
                    _prediction.input = 0;
                } else {
                    // The requested frame isn't in the queue, but we haven't dropped
                    // frames yet.  As a result, we can only be requesting the next frame
                    // to be predicted.
                    _prediction = _inputs[PreviousFrame(_head)];
                }

                // If we've made it this far, we must be predicting.  Go ahead
                // and forward the prediction frame contents.  Be sure to return
                // the frame requested by the client, though.
                _prediction.frame++;
            }

            input.input = _prediction.input;
            input.frame = requested_frame;

            // False marks the returned input as predicted, not confirmed.
            return false;
        }

        public void AddInput(ref GameInput input) {
            // Add an input to the queue and update last_user_added_frame, etc.
            _last_user_added_frame = input.frame;

            // Update the frame number for the input; the rest stay the same.
            int new_frame = AdvanceQueueHead(input.frame);
            if (new_frame != GameInput.NullFrame) {
                AddDelayedInputToQueue(input, new_frame);
            }

            // We don't return anything here because we want to be able to discard
            // frames at the end of a round due to a network disconnection. We have
            // no way to ensure scene parity in that condition, so we don't bother
            // mitigating it.  That means we can add frames we never receive, which
            // means we'll null pointer when we receive prediction errors.
            input.frame = new_frame;
        }

        /// <summary>
        /// Takes the input by value but copies only its input bits into the slot, so the queue
        /// keeps its own entry.
        /// </summary>
        private void AddDelayedInputToQueue(GameInput input, int frame_number) {
            _inputs[_head].input = input.input;
            _inputs[_head].frame = frame_number;
            _head = (_head + 1) % INPUT_QUEUE_LENGTH;
            _length++;
            _first_frame = false;

            _last_added_frame = frame_number;

            if (_prediction.frame != GameInput.NullFrame) {
                // We've been predicting...  See if the inputs we've gotten match.  If
                // so, we can stop predicting.  If not, we need to start over.
                if (_first_incorrect_frame == GameInput.NullFrame && !_prediction.Equal(input, true)) {
                    _first_incorrect_frame = frame_number;
                }

                // Prediction ends only when input has caught up to the last requested frame and no
                // mismatch was found; otherwise it advances one frame per added input.
                if (_prediction.frame == _last_frame_requested &&
                    _first_incorrect_frame == GameInput.NullFrame) {
                    // Everything has cool, and we're not predicting.  Update
                    // our frame count to reflect that we're done.
                    _prediction.frame = GameInput.NullFrame;
                } else {
                    _prediction.frame++;
                }
            }
        }

        private int AdvanceQueueHead(int frame) {
            // The frame the next stored input must carry so stored frames stay contiguous.
            int expected_frame = _first_frame ? 0 : _inputs[PreviousFrame(_head)].frame + 1;

            frame += _frame_delay;

            // With stored frames up to 9 and delay just lowered from 3 to 1, an input for frame 7
            // maps to 8 while 10 is expected, so it is dropped.
            if (expected_frame > frame) {
                // This can occur when the frame delay has dropped since the last
                // time we shoved a frame into the system.  In this case, there's
                // no room on this queue.
                return GameInput.NullFrame;
            }

            // When delay rises, the gap is filled by repeating the last stored input; from 10
            // expected to frame 12, frames 10 and 11 are copied.
            while (expected_frame < frame) {
                // Not enough room in this queue; fill it with previous frames
                GameInput previous = _inputs[PreviousFrame(_head)];
                AddDelayedInputToQueue(previous, expected_frame);
                expected_frame++;
            }

            return frame;
        }

        /// <summary>
        /// Ring predecessor of a slot, wrapping 0 to the last slot.
        /// </summary>
        private int PreviousFrame(int offset) { return (offset == 0) ? INPUT_QUEUE_LENGTH-1 : offset-1; }

        private void Log(string s) {
        }
    }
}

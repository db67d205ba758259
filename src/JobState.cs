/*
 * Names the states a job can take; Updater marks each available update as Offer.
 */
namespace Keyport
{
    enum JobState { Queued, Starting, Running, Paused, Verifying, Done, Failed, Extracting, Offer }
}

// Evaluated in Discord's page through the debug port. Called with no arguments it returns the voice
// channel you are in and the others in it; called with a user id and a percent it sets that person's
// User Volume. Discord's stores are reached as any page script can: a chunk pushed onto webpack's
// chunk array is handed webpack's require, whose cache holds every loaded module.
function (userId, percent) {
  let require;
  webpackChunkdiscord_app.push([[Symbol()], {}, r => { require = r; }]);
  webpackChunkdiscord_app.pop();
  const modules = Object.values(require.c).map(m => m.exports).filter(Boolean);
  const find = has => {
    for (const exports of modules)
      for (const candidate of [exports, exports.default, exports.Z])
        if (candidate && has(candidate)) return candidate;
    throw new Error('Discord store not found: ' + has);
  };
  if (userId) {
    find(m => m.setLocalVolume).setLocalVolume(userId, percent);
    return null;
  }
  const channelId = find(m => m.getVoiceChannelId).getVoiceChannelId();
  if (!channelId) return { channel: null, members: [] };
  const users = find(m => m.getCurrentUser && m.getUser);
  const speaking = find(m => m.getSpeakingLevel);
  const volumes = find(m => m.getLocalVolume);
  const me = users.getCurrentUser().id;
  return {
    channel: find(m => m.getChannel).getChannel(channelId).name,
    members: Object.keys(find(m => m.getVoiceStatesForChannel).getVoiceStatesForChannel(channelId))
      .filter(id => id !== me)
      .map(id => {
        const user = users.getUser(id);
        return { id, name: user.globalName || user.username, db: speaking.getSpeakingLevel(id), volume: volumes.getLocalVolume(id) };
      })
  };
}

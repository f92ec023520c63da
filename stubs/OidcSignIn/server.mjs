// Stand-in for an OpenID Connect sign-in service (the provider that part 005,
// JALMERIX.OpenIDConnect.Login, logs in against). It is the npm package oidc-provider with one public
// native client and one test user who is signed in and consents without a form, so a browser (or
// `curl -sL -b /dev/null`) only has to follow redirects.
// Usage: node server.mjs PORT   (listens on 127.0.0.1:PORT, issuer http://127.0.0.1:PORT)
import { generateKeyPairSync, randomBytes } from 'node:crypto';
import Provider, { interactionPolicy } from 'oidc-provider';

const port = Number(process.argv[2]);
if (!port) {
  console.error('usage: node server.mjs PORT');
  process.exit(2);
}
const USER = 'test-user';
// prompt=select_account (which hosted providers accept) as a prompt of its own, asked before login.
const policy = interactionPolicy.base();
policy.add(new interactionPolicy.Prompt({ name: 'select_account', requestable: true }), 0);

const provider = new Provider(`http://127.0.0.1:${port}`, {
  clients: [{
    client_id: 'login-client',
    application_type: 'native', // loopback redirect URIs match on any port
    token_endpoint_auth_method: 'none', // public client: authorization code with PKCE
    redirect_uris: ['http://127.0.0.1/', 'http://localhost/'],
    grant_types: ['authorization_code', 'refresh_token'],
    response_types: ['code'],
  }],
  jwks: { keys: [generateKeyPairSync('rsa', { modulusLength: 2048 }).privateKey.export({ format: 'jwk' })] },
  cookies: { keys: [randomBytes(32).toString('hex')] },
  claims: { openid: ['sub'], profile: ['name'], email: ['email'] },
  findAccount: (ctx, id) => ({ accountId: id, claims: () => ({ sub: id, name: 'Test User', email: 'test.user@example.org' }) }),
  features: { devInteractions: { enabled: false } },
  interactions: { policy },
  // A refresh token with every code grant: oidc-provider keeps offline_access only beside prompt=consent,
  // which hosted providers do not ask for (and the library sends a prompt only when one is forced).
  issueRefreshToken: (ctx, client, code) => client.grantTypeAllowed('refresh_token') && code.scopes.has('openid'),
  expiresWithSession: () => false,
});

// Every account selection, login and consent interaction finishes at once for the test user.
provider.use(async (ctx, next) => {
  if (!ctx.path.startsWith('/interaction/')) {
    return next();
  }
  const { params } = await provider.interactionDetails(ctx.req, ctx.res);
  const grant = new provider.Grant({ accountId: USER, clientId: params.client_id });
  grant.addOIDCScope(params.scope);
  const grantId = await grant.save();
  ctx.redirect(await provider.interactionResult(ctx.req, ctx.res, { select_account: {}, login: { accountId: USER }, consent: { grantId } }));
});

provider.listen(port, '127.0.0.1', () => console.log(`oidc-provider stand-in listening on http://127.0.0.1:${port}`));
